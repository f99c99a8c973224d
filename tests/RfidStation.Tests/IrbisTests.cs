/*
 * Tests Irbis against catalogue, reader and request records written as text files, with records
 * separated by a blank line and each field written as "#tag: value" with ^-marked subfields. For
 * each test, the constructor makes a fresh temp folder current, writes IBIS and RDR into a
 * subfolder named after the host and port of Conn, and resets the static Params the results depend
 * on. Tests build Irbis objects with Open and read the effects back through Loan, which gets a
 * reader's field 40 for one copy, and CopyState, which gets subfield A of a copy's field 910.
 */
using System;
using System.IO;
using System.Linq;
using BriviRix;
using ManagedClient;
using Xunit;

namespace RfidStation.Tests
{
    /// <summary>
    /// Irbis over the ManagedClient stand-in: records live in 127.0.0.1_6666/ of a temp folder.
    /// </summary>
    public class IrbisTests : IDisposable
    {
        private const string Conn = "host=127.0.0.1;port=6666;user=u;password=p;Db=IBIS;arm=B;";
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new Guid for each test instance, so every test starts from its own files.
        /// </summary>
        private readonly string _tmp = Path.Combine(Path.GetTempPath(), "irbis" + Guid.NewGuid().ToString("N"));
        private readonly string _data;

        public IrbisTests()
        {
            _data = Path.Combine(_tmp, "127.0.0.1_6666");
            Directory.CreateDirectory(_data);
            // The data folder is reached through the current directory, so this step must come
            // before any Open.
            Directory.SetCurrentDirectory(_tmp);
            Params.BookOnHandsPlaces = new string[0];
            Params.DateReturnCount = 14;
            Params.DateReturn1 = Params.DateReturn2 = null;
            Params.UseUnivercityFormat = false;
            Params.AllowTakeIfDebts = Params.AllowReturnIfDebts = true;
            // Two titles: KN-1 with copy 0001, a title, an author and subfield D, and KN-2 with
            // copy 0002 and no author. Subfield A of both 910 fields is 0, and checkout turns it
            // into 1.
            Write("IBIS.txt", "#903: KN-1\n#200: ^AWar and Peace\n#700: ^ATolstoy\n#910: ^A0^BINV-1^H0001^DAB\n#691: ^Fstudent\n\n" +
                          "#903: KN-2\n#200: ^APoems\n#910: ^A0^BINV-2^H0002\n");
            // R1 has PIN 1234 in field 103. R2 has no PIN and is ten years old by field 21. Its
            // field 40 holds three loans: 0009 open (F is ******) at place X with a due date long
            // past, 0008 open at place Y with no due date, and 0007 returned (F holds a date).
            // None of these three copies has a catalogue record.
            Write("RDR.txt", "#30: R1\n#10: Ivanov\n#11: Ivan\n#103: 1234\n#32: ivan@example.org\n#50: student\n#90: ^Fstudent\n\n" +
                         "#30: R2\n#10: Petrov\n#21: " + (DateTime.Now.Year - 10) + "\n" +
                         "#40: ^F******^AKN-9^H0009^VX^E20000101\n#40: ^F******^AKN-8^H0008^VY\n#40: ^F20200101^AKN-7^H0007\n");
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDir);
            Directory.Delete(_tmp, true);
        }

        private void Write(string file, string text) => File.WriteAllText(Path.Combine(_data, file), text);

        /// <summary>
        /// Only the three flags vary between tests. Each call builds a new Irbis over the same
        /// files, so it sees what earlier calls wrote.
        /// </summary>
        private static Irbis Open(bool checkDebts = false, bool oneRenew = false, bool age = false) =>
            new Irbis(Conn, new[] { "IBIS" }, "RDR", "RQST", "", checkDebts, "u", oneRenew, age);

        /// <summary>
        /// Single fails the test if the reader has no loan for the copy, or more than one.
        /// </summary>
        private static RecordField Loan(Irbis irbis, string reader, string copy) =>
            irbis.GetRecordFromRdr(reader, "RI").Fields.GetField("40").GetField('H', copy).Single();

        private static string CopyState(Irbis irbis, string copy) =>
            irbis.GetRecordFromDBs(copy).Fields.GetField("910").GetField('H', copy).Single().GetSubFieldText('A', 0);

        [Fact]
        public void CheckoutOpensLoanAndMarksCopyOnce()
        {
            var irbis = Open();

            var res = irbis.Checkout("R1", "0001");

            Assert.True(res.Result);
            Assert.Equal("War and Peace / Tolstoy", res.Name);
            Assert.Equal(DateTime.Now.AddDays(14).Date, res.DueDate.Date);
            var loan = Loan(irbis, "R1", "0001");
            Assert.Equal("******", loan.GetSubFieldText('F', 0));
            Assert.Equal("KN-1", loan.GetSubFieldText('A', 0));
            // With no term dates set, the due date is 14 days on, from DateReturnCount, and is
            // written into subfield E; ****** in F marks the loan as open.
            Assert.Equal(DateTime.Now.AddDays(14).ToString("yyyyMMdd"), loan.GetSubFieldText('E', 0));
            Assert.Equal("1", CopyState(irbis, "0001"));
            // 04 and 03 are the SIP2 circulation statuses for a copy that is charged and one that
            // is available.
            Assert.Equal("04", irbis.GetDocState("0001"));
            // A copy already charged to R1 can't go to R2, and a checkout for an unknown reader
            // fails and leaves the copy's state at 0.
            Assert.False(irbis.Checkout("R2", "0001").Result);
            Assert.DoesNotContain("0001", irbis.GetClientChargedDocs("R2"));
            Assert.False(irbis.Checkout("NOBODY", "0002").Result);
            Assert.Equal("0", CopyState(irbis, "0002"));
        }

        [Fact]
        public void CheckoutRefusesYoungReaderUnderAgeControl()
        {
            // R2 is ten years old by field 21, so age control refuses it and the copy stays
            // available.
            Assert.False(Open(age: true).Checkout("R2", "0002").Result);
            Assert.Equal("03", Open().GetDocState("0002"));
        }

        [Fact]
        public void CheckinClosesLoanAndFreesCopy()
        {
            var irbis = Open();
            irbis.Checkout("R1", "0001");

            var res = irbis.Checkin("0001");

            Assert.True(res.Result);
            Assert.Equal("R1", res.ClientID);
            var loan = Loan(irbis, "R1", "0001");
            // Checkin writes today's date over the ****** in F; a date there is how field 40 marks
            // a returned loan, as R2's 0007 entry shows.
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), loan.GetSubFieldText('F', 0));
            Assert.False(loan.HaveSubField('C'));
            Assert.Equal("0", CopyState(irbis, "0001"));
            Assert.Empty(irbis.GetClientChargedDocs("R1"));
            Assert.False(irbis.Checkin("0001").Result);
        }

        [Fact]
        public void CheckinOfCopyMissingFromCatalogueClosesLoan()
        {
            var irbis = Open();

            // Copy 0009 has no catalogue record, yet its open loan in R2 is still found and
            // closed, leaving only 0008 charged.
            var res = irbis.Checkin("0009");

            Assert.True(res.Result);
            Assert.Equal("R2", res.ClientID);
            Assert.Equal(new[] { "0008" }, irbis.GetClientChargedDocs("R2"));
        }

        [Fact]
        public void RecordsKeepTheDatabaseTheyCameFrom()
        {
            Write("OTHER.txt", "#903: KN-5\n#200: ^ADune\n#910: ^A0^H0005\n");
            Write("RQST.txt", "#30: R1\n#903: KN-2\n#910: ^H0002\n");
            var irbis = new Irbis(Conn, new[] { "IBIS", "OTHER" }, "RDR", "RQST", "", false, "u");

            Assert.Equal("IBIS", irbis.GetRecordFromDBs("KN-1").Database);
            // Copy 0005 is found in OTHER. KN-5 has no author field, so the name is the title
            // alone.
            Assert.Equal("Dune", irbis.Checkout("R1", "0005").Name);
            var request = irbis.GetRecordFromRqst("R1");
            Assert.Equal("KN-2", request.FM("903"));
            Assert.Equal("RQST", request.Database);
        }

        [Fact]
        public void RenewMovesDueDateOnceWhenOnlyOneAllowed()
        {
            var irbis = Open(oneRenew: true);
            irbis.Checkout("R1", "0001");
            string msg;

            // With oneRenew, the first renewal writes the new date into subfield E and a second
            // one is refused with no change; an Irbis opened without oneRenew still renews the
            // same loan.
            Assert.True(irbis.Renew("0001", "R1", new DateTime(2031, 5, 6), out msg));
            Assert.Equal("20310506", Loan(irbis, "R1", "0001").GetSubFieldText('E', 0));
            Assert.False(irbis.Renew("0001", "R1", new DateTime(2031, 6, 7), out msg));
            Assert.Equal("20310506", Loan(irbis, "R1", "0001").GetSubFieldText('E', 0));
            Assert.True(Open().Renew("0001", "R1", new DateTime(2031, 6, 7), out msg));
        }

        [Fact]
        public void GetClientNameGivesNamePinAndDebts()
        {
            Write("settings.ini", "[Main]\nReaderCOMP=1\n");
            Params.AllowReturnIfDebts = false;
            var irbis = Open(checkDebts: true);
            UserDebt debt;

            var user = irbis.GetClientName("R1", out debt, "1234");
            Assert.Equal("Ivanov Ivan", user.readerInfo.Fio);
            Assert.True(user.IsPinOk);
            Assert.Equal("ivan@example.org", user.EMail);
            Assert.Equal("student", user.Category);
            Assert.True(debt.CanReturn && debt.CanTake);
            Assert.False(user.HasOverdueBooks);
            Assert.False(irbis.GetClientName("R1", out debt, "0000").IsPinOk);

            // R2 has no field 103, yet PIN 0000 passes. Its open loan of 0009, long past due,
            // counts as overdue, and with checkDebts on and AllowReturnIfDebts off, returning is
            // refused with a message.
            var debtor = irbis.GetClientName("R2", out debt, "0000");
            Assert.True(debtor.IsPinOk);
            Assert.True(debtor.HasOverdueBooks);
            Assert.False(debt.CanReturn);
            Assert.NotEqual("", debt.ReturnMsg);
            Assert.Null(irbis.GetClientName("NOBODY", out debt));
        }

        [Fact]
        public void GetClientChargedDocsListsOpenLoansOfPlaces()
        {
            var irbis = Open();

            // Open loans come in field order, and 0007 is left out because it was returned. Once
            // BookOnHandsPlaces is set, only loans whose subfield V is in it count, so 0008 at
            // place Y drops out.
            Assert.Equal(new[] { "0009", "0008" }, irbis.GetClientChargedDocs("R2"));
            Params.BookOnHandsPlaces = new[] { "X" };
            Assert.Equal(new[] { "0009" }, irbis.GetClientChargedDocs("R2"));
            Assert.Null(irbis.GetClientChargedDocs("NOBODY"));
        }

        [Fact]
        public void SampleReaderOrdersAndRecommendationsAreTitledBooks()
        {
            // Copies the sample files from the test's base directory over the files the
            // constructor wrote.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "sample", "127.0.0.1_6666")))
                File.Copy(file, Path.Combine(_data, Path.GetFileName(file)), true);
            var irbis = Open();

            Assert.Equal(new[] { "Стихотворения / Пушкин А. С." }, irbis.GetRequestedDocs("1001").Select(id => irbis.GetDocInfo(id).Title));
            Assert.Equal(new[] { "Война и мир / Толстой Л. Н." }, irbis.GetRecomendedDocs("1001").Select(id => irbis.GetDocInfo(id).Title));
            // GetDocInfo also accepts an inventory number from subfield B of field 910, here
            // INV-1, and gives back the record's 903 cipher.
            Assert.Equal("KN-1", irbis.GetDocInfo("INV-1").Cipher);
        }
    }
}
