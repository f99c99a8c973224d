// A stand-in for ManagedClient64 of the IRBIS64 client library ManagedClient, used because that
// library and an IRBIS64 server cannot be had here. It does the server's work itself, on files.
//
// Data folder: <current directory at Connect>/<host>_<port>/ (host and port of the connection
// string "host=..;port=..;user=..;password=..;Db=..;arm=..;"; user, password and arm are not used).
// Each database is the file <database>.txt there; settings.ini there answers Settings[section, key].
// Database file: one record per block of lines "#<tag>: <field text>" (text form in IrbisRecord.cs),
// blocks separated by a blank line; the MFN of a record is its position in the file, from 1.
//
//   #30: R1
//   #10: Ivanov
//   #40: ^F******^AKN-1^H0001^E20240131
//
// Search terms "<prefix>=<value>" (whole value, any case): RI = field 30, H = 40^H, IN = 910^H or
// 910^B (a copy by barcode or inventory number), I = field 903 (the document code). Sequential
// expressions: conditions V<tag>[^<code>]:'text' (contains, any case) and V<tag>[^<code>] <> 'text'
// (differs), joined by "and"; V<tag> is all occurrences run together.
// Formats: @brief gives "<200^A> / <700^A>" (the title alone without 700^A); any other gives "".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ManagedClient
{
    public class ManagedClient64
    {
        private static readonly Dictionary<string, Tuple<string, char>[]> Terms = new Dictionary<string, Tuple<string, char>[]>
        {
            { "RI", new[] { Tuple.Create("30", '\0') } },
            { "H", new[] { Tuple.Create("40", 'H') } },
            { "IN", new[] { Tuple.Create("910", 'H'), Tuple.Create("910", 'B') } },
            { "I", new[] { Tuple.Create("903", '\0') } }
        };

        private readonly Stack<string> _databases = new Stack<string>();
        private string _database;
        private string _port;
        private string _folder;

        public int Timeout { get; set; }
        public string Host { get; set; }
        public bool Connected { get; private set; }

        public void ParseConnectionString(string connectionString)
        {
            foreach (var pair in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                var key = kv[0].Trim().ToLowerInvariant();
                var value = kv.Length > 1 ? kv[1].Trim() : "";
                if (key == "host")
                    Host = value;
                else if (key == "port")
                    _port = value;
                else if (key == "db")
                    _database = value;
            }
        }

        /// <summary> Throws when the data folder of host and port does not exist. </summary>
        public void Connect()
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), Host + "_" + _port);
            if (!Directory.Exists(folder))
                throw new IOException("No server at " + Host + ":" + _port);
            _folder = folder;
            Connected = true;
        }

        public void Disconnect() => Connected = false;

        public void NoOp() => Folder();

        public void PushDatabase(string database)
        {
            _databases.Push(_database);
            _database = database;
        }

        public string PopDatabase()
        {
            if (_databases.Count > 0)
                _database = _databases.Pop();
            return _database;
        }

        public IniSettings Settings => new IniSettings(Path.Combine(Folder(), "settings.ini"));

        /// <summary> Records of the current database with the term "prefix=value" (quotes optional). </summary>
        public IrbisRecord[] SearchRead(string query)
        {
            var kv = query.Trim('"').Split(new[] { '=' }, 2);
            Tuple<string, char>[] term;
            if (kv.Length < 2 || !Terms.TryGetValue(kv[0].ToUpperInvariant(), out term))
                return new IrbisRecord[0];
            return Read(_database).Where(r => term.SelectMany(t => Values(r, t.Item1, t.Item2))
                .Any(v => string.Equals(v, kv[1], StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        /// <summary> Records of the current database (those found by expression, when given) that meet sequential. </summary>
        public IrbisRecord[] SequentialSearchRead(string expression, string sequential) =>
            (expression == null ? Read(_database) : SearchRead(expression)).Where(r => Meets(r, sequential)).ToArray();

        /// <summary> MFNs of SequentialSearchRead within minMfn..maxMfn, from hit firstRecord (from 1), at most numberOfRecords. </summary>
        public int[] SequentialSearch(string expression, int numberOfRecords, int firstRecord, int minMfn, int maxMfn, string sequential) =>
            SequentialSearchRead(expression, sequential).Where(r => r.Mfn >= minMfn && r.Mfn <= maxMfn)
                .Skip(firstRecord - 1).Take(numberOfRecords).Select(r => r.Mfn).ToArray();

        public IrbisRecord[] ReadRecords(int[] mfns)
        {
            var records = Read(_database);
            return mfns.Select(m => records[m - 1]).ToArray();
        }

        /// <summary> Stores the record in its Database (the current one when unset), at its MFN; MFN 0 appends. </summary>
        public void WriteRecord(IrbisRecord record, bool lockRecord, bool actualize)
        {
            var database = record.Database ?? _database;
            var records = Read(database).ToList();
            if (record.Mfn == 0)
            {
                records.Add(record);
                record.Mfn = records.Count;
            }
            else
                records[record.Mfn - 1] = record;
            File.WriteAllText(DbFile(database), string.Join("\n", records.Select(r =>
                string.Concat(r.Fields.Select(f => "#" + f.Tag + ": " + f.ToText() + "\n")))), Encoding.UTF8);
        }

        public string FormatRecord(string format, int mfn) => FormatRecordDatabase(_database, format, mfn);

        public string FormatRecordDatabase(string database, string format, int mfn)
        {
            if (format != "@brief")
                return "";
            var record = Read(database)[mfn - 1];
            var title = record.Fields.GetField("200").FirstOrDefault()?.GetSubFieldText('A', 0) ?? "";
            var author = record.Fields.GetField("700").FirstOrDefault()?.GetSubFieldText('A', 0);
            return author == null ? title : title + " / " + author;
        }

        private string Folder()
        {
            if (!Connected)
                throw new InvalidOperationException("Not connected");
            return _folder;
        }

        private string DbFile(string database) => Path.Combine(Folder(), database + ".txt");

        private IrbisRecord[] Read(string database)
        {
            var file = DbFile(database);
            if (!File.Exists(file))
                return new IrbisRecord[0];
            var blocks = Regex.Split(File.ReadAllText(file, Encoding.UTF8).Replace("\r", ""), @"\n\s*\n")
                .Where(b => b.Trim().Length > 0).ToArray();
            var records = new IrbisRecord[blocks.Length];
            for (var i = 0; i < blocks.Length; i++)
            {
                records[i] = new IrbisRecord { Database = database, Mfn = i + 1 };
                foreach (Match m in Regex.Matches(blocks[i], @"^#(\w+): ?(.*)$", RegexOptions.Multiline))
                    records[i].Fields.Add(RecordField.Parse(m.Groups[1].Value, m.Groups[2].Value));
            }
            return records;
        }

        /// <summary> Texts of field tag (code '\0') or of its subfields code. </summary>
        private static IEnumerable<string> Values(IrbisRecord record, string tag, char code) =>
            record.Fields.GetField(tag).SelectMany(f => code == '\0'
                ? new[] { f.Value }
                : f.SubFields.Where(s => s.Is(code)).Select(s => s.Text));

        private static bool Meets(IrbisRecord record, string sequential)
        {
            var conditions = Regex.Matches(sequential, @"V(\d+)(?:\^(\w))?\s*(:|<>)\s*'([^']*)'", RegexOptions.IgnoreCase);
            return conditions.Count > 0 && conditions.Cast<Match>().All(c =>
            {
                var text = string.Concat(Values(record, c.Groups[1].Value, c.Groups[2].Success ? c.Groups[2].Value[0] : '\0'));
                return c.Groups[3].Value == ":"
                    ? text.IndexOf(c.Groups[4].Value, StringComparison.OrdinalIgnoreCase) >= 0
                    : text != c.Groups[4].Value;
            });
        }
    }

    /// <summary> Settings[section, key]: the value in the ini file, or null. </summary>
    public class IniSettings
    {
        private readonly string _file;

        public IniSettings(string file)
        {
            _file = file;
        }

        public string this[string section, string key]
        {
            get
            {
                if (!File.Exists(_file))
                    return null;
                string current = null;
                foreach (var line in File.ReadAllLines(_file).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        current = line.Substring(1, line.Length - 2);
                    else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                    {
                        var kv = line.Split(new[] { '=' }, 2);
                        if (string.Equals(kv[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                            return kv[1].Trim();
                    }
                }
                return null;
            }
        }
    }
}
