// A stand-in for ManagedClient.Readers.ReaderInfo of the IRBIS64 client library, used because that
// library cannot be had here. Reads the reader (RDR) record fields the station uses:
// 10 surname, 11 name, 12 patronymic (Fio joins them), 21 birth year, 32 e-mail, 50 category.
using System.Linq;

namespace ManagedClient.Readers
{
    public class ReaderInfo
    {
        public string Fio { get; set; }
        public string Email { get; set; }
        public string Category { get; set; }
        public string Birthdate { get; set; }

        public static ReaderInfo Parse(IrbisRecord record)
        {
            if (record == null)
                return null;
            return new ReaderInfo
            {
                Fio = string.Join(" ", new[] { "10", "11", "12" }.Select(record.FM).Where(s => !string.IsNullOrEmpty(s))),
                Email = record.FM("32"),
                Category = record.FM("50"),
                Birthdate = record.FM("21")
            };
        }
    }
}
