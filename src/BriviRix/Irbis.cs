/*
 * Gives the station read and write access to an IRBIS server through one shared ManagedClient64
 * connection. It looks up readers in the Rdr database, copies in the catalogue databases listed in
 * DBs, and reservations in Rqst. It performs checkout, checkin and renewal by editing the loan
 * fields 40 of a reader record and subfield A of the copy's field 910. Most calls first go through
 * Connect, which connects lazily and reads the server ini on the first success. They then push a
 * database, search inside a retry loop that reconnects after exceptions (at most countTryGetRecord
 * attempts), and pop the database in finally. Checkout and Checkin write the reader record before
 * the copy record. If the reader write reports failure, they re-read the reader to see whether the
 * change landed before giving up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using ManagedClient;
using ManagedClient.Readers;
using RfidStation.Utils.SIP2;

namespace BriviRix
{
    /// <summary>
    /// Only the constructor and Connect talk to the server before any operation, and settings are
    /// read lazily on the first connection.
    /// </summary>
    public class Irbis : IDataBase
    {
        /// <summary>
        /// Колчество попыток при попытке установить соединение с Ирбисом
        /// </summary>
        private const int countTryGetRecord = 3;

        /// <summary>
        /// One client serves every method, so each PushDatabase is paired with a PopDatabase in a
        /// finally block, or right after the work, to leave the database stack as it was.
        /// </summary>
        private readonly ManagedClient64 client = new ManagedClient64();

        /// <summary>
        ///     Путь к папке с логом сервера Ирбис
        /// </summary>
        private string logPath;

        private string returnDebtFormat = "";
        /// <summary>
        /// Same derivation as returnDebtFormat from Reader/ReaderRightsPft; when non-empty it
        /// decides UserDebt.CanTake.
        /// </summary>
        private string takeDebtFormat = "";
        /// <summary>
        /// Written into 40^V of new loans; if empty after LoadSettings, GetChecoutedRecordField
        /// writes "*" instead.
        /// </summary>
        private string place = "";
        private string chargePerson = "";
        /// <summary>
        /// Its tick calls SendNoOp every 30 seconds; only the Tick handler is attached here.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer tmrSendNoOp;
        public bool IsConnected => client.Connected;
        /// <summary>
        /// Catalogue databases, searched in array order by GetRecordFromDBs and
        /// GetRecordsFromDBsByQuery; the first database holding the copy wins.
        /// </summary>
        private string[] DBs;
        private string Rdr;
        private string Rqst;
        /// <summary>
        /// Set by LoadSettings or LoadDebtSettings so Connect reads the ini only on the first
        /// successful connection of this instance.
        /// </summary>
        private bool settingsWasLoaded = false;
        /// <summary>
        /// True when the ini key Main/ReaderCOMP is exactly "1"; only then does GetUserDebts fill
        /// CanReturn and ReturnMsg.
        /// </summary>
        private bool useReturnDebtMode = false;
        /// <summary>
        /// Gates both the debt lookup in GetClientName and the loading of the debt format settings
        /// in Connect.
        /// </summary>
        private bool needCheckDebts = false;
        /// <summary>
        /// When set, Renew refuses a loan that already carries a renewal date in 40^L.
        /// </summary>
        private bool onlyOneRenew = false;
        /// <summary>
        /// When set, Checkout refuses readers younger than the edition's age limit from
        /// GetBookCenz.
        /// </summary>
        private bool ageControl = false;

        /// <summary>
        /// Only configures the client and fields; no connection is opened here, the first Connect
        /// call does that.
        /// </summary>
        public Irbis(string connectionString, string[] dbs, string rdr, string rqst, string takingPlace, bool needCheckDebts = false, string chargePerson = "", bool onlyOneRenew = false, bool ageControl = false)
        {
            tmrSendNoOp = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            tmrSendNoOp.Tick += tmrSendNoOp_Tick;
            DBs = dbs;
            Rdr = rdr;
            Rqst = rqst;
            place = takingPlace;
            // The timeout is set before the connection string is parsed.
            client.Timeout = 5000;
            client.ParseConnectionString(connectionString);
            this.needCheckDebts = needCheckDebts;
            this.chargePerson = chargePerson;
            this.onlyOneRenew = onlyOneRenew;
            this.ageControl = ageControl;
            // The log file sits next to the executing assembly, so every station writes its own
            // irbislog.txt.
            logPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "irbislog.txt");
        }

        /// <summary>
        /// Reads client.Settings, which is why it is only called from Connect after client.Connect
        /// has succeeded.
        /// </summary>
        private void LoadSettings()
        {
            var iniFile = client.Settings;
            // Only a place left empty by the constructor is replaced; a value given there takes
            // precedence over the ini key Request/MaskMrg.
            if (this.place == "")
                this.place = iniFile["Request", "MaskMrg"];
            settingsWasLoaded = true;
        }

        private void LoadDebtSettings()
        {
            var iniFile = client.Settings;
            useReturnDebtMode = iniFile["Main", "ReaderCOMP"] == "1";
            var RetDebtPFT = iniFile["Reader", "ReturnRightsPft"];
            var TakeDebtPFT = iniFile["Reader", "ReaderRightsPft"];
            if (!string.IsNullOrEmpty(RetDebtPFT))
                returnDebtFormat = "@" + RetDebtPFT.ToUpper().Replace(".PFT", "");
            if (!string.IsNullOrEmpty(TakeDebtPFT))
                takeDebtFormat = "@" + TakeDebtPFT.ToUpper().Replace(".PFT", "");
            settingsWasLoaded = true;
        }

        /// <summary>
        /// Keep-alive tick; the work and the error handling are in SendNoOp.
        /// </summary>
        private void tmrSendNoOp_Tick(object sender, EventArgs e)
        {
            SendNoOp();
        }

        /// <summary>
        ///     Список штрих-кодов экземпляров взятых читателем
        /// </summary>
        /// <param name="clientID">Штрихкод карты читателя</param>
        /// <returns></returns>
        public List<string> GetClientChargedDocs(string clientID)
        {
            // Returns null when no connection can be made, the reader barcode finds no record, or
            // any step throws; a reader with no active loans yields an empty list.
            if (!Connect())
                return null;
            try
            {
                // GetRecordFromRdr pushes Rdr again itself, and each push has its own pop, so
                // nesting leaves the stack balanced.
                client.PushDatabase(Rdr);
                var readerRecord = GetRecordFromRdr(clientID, "RI");
                if (readerRecord == null)
                    return null;
                // A loan is active when field 40 has ^A and its ^F starts with "*": checkout
                // writes "******" there and checkin replaces it with a date.
                var allCharged = readerRecord.Fields.GetField("40")
                    .Where(
                        field =>
                            field.HaveSubField('A') && field.HaveSubField('F') && field.GetSubFieldText('F', 0).StartsWith("*"))
                    .ToArray();
                // With a non-empty BookOnHandsPlaces list, loans without ^V are always kept and
                // the others only if their ^V is in the list.
                if(RfidStation.Params.BookOnHandsPlaces.Count() > 0)
                    allCharged = allCharged.Where(d => d.HaveNotSubField('V') || RfidStation.Params.BookOnHandsPlaces.Contains(d.GetSubFieldText('V', 0))).ToArray();
                SaveIrbisLog("Книги на руках: " + string.Join("\r\n", allCharged.Select(d => d.ToText())));
                var chargedDocs = new List<string>();
                // Every ^H or ^h subfield of every remaining loan is added, so a field holding
                // both codes contributes two barcodes.
                foreach (var chargedDoc in allCharged)
                    foreach (var subField in chargedDoc.SubFields)
                        if (subField.Code == 'H' || subField.Code == 'h')
                            chargedDocs.Add(subField.Text);
                return chargedDocs;
            }
            catch
            {
                return null;
            }
            finally
            {
                client.PopDatabase();
            }
        }


        /// <summary>
        /// Returns null on connection failure, unknown reader or any exception; otherwise the
        /// parsed reader plus the PIN check and overdue flag.
        /// </summary>
        public UserWithPin GetClientName(string clientID, out UserDebt debt, string pinCode = null)
        {
            // Assigned first so the out parameter is set on every return path, including the early
            // ones.
            debt = null;
            if (!Connect())
                return null;
            try
            {
                client.PushDatabase(Rdr);
                var readerRecord = GetRecordFromRdr(clientID, "RI");
                if (readerRecord == null)
                    return null;
                // Debt is computed only when debt checking was enabled in the constructor;
                // otherwise the caller receives null.
                if (needCheckDebts)
                    debt = GetUserDebts(readerRecord);
                var pinOk = true;
                // A PIN mismatch is only possible when a PIN is passed and the reader has field
                // 103; a reader without 103 passes with any PIN.
                if (pinCode != null && readerRecord.HaveField("103") && pinCode != readerRecord.FM("103"))
                    pinOk = false;

                var readerInfo = ReaderInfo.Parse(readerRecord);
                bool hasOverDueBooks = false;
                // The overdue scan runs only when taking or returning is forbidden for debtors;
                // active loans count when today is strictly after ^E, and an unreadable ^E maps to
                // today and so never counts.
                if (!RfidStation.Params.AllowTakeIfDebts || !RfidStation.Params.AllowReturnIfDebts)
                    hasOverDueBooks = readerRecord.Fields.GetField("40")
                        .Where(
                            field =>
                                field.HaveSubField('A') && field.HaveSubField('F') && field.GetSubFieldText('F', 0).StartsWith("*"))
                        .ToList()
                        .Any(r => r.HaveSubField('E') && DateTime.Now.Date > GetDateFromIrbisFormat(r.GetSubFieldText('E', 0)));
                return new UserWithPin
                {
                    IsPinOk = pinOk,
                    readerInfo = readerInfo,
                    EMail = readerInfo?.Email,
                    Category = readerInfo?.Category,
                    HasOverdueBooks = hasOverDueBooks
                };
            }
            catch
            {
                return null;
            }
            finally
            {
                client.PopDatabase();
            }
        }

        /// <summary>
        /// Parses eight digits as year, month and day (yyyyMMdd); any other text, including null,
        /// returns today's date instead of failing.
        /// </summary>
        private DateTime GetDateFromIrbisFormat(string dateStr)
        {
            DateTime dt;
            if (DateTime.TryParseExact(dateStr, "yyyyMMdd", null, DateTimeStyles.None, out dt))
                return dt;
            return DateTime.Now.Date;
        }

        /// <summary>
        ///     Метод не рабочий
        /// </summary>
        /// <param name="docID"></param>
        /// <returns></returns>
        private string GetDocDuedate(string docID)
        {
            // Searches readers by the H prefix and returns ^E of the first active loan for docID;
            // "" when none matches, null when not connected or on an exception.
            if (!Connect())
                return null;
            try
            {
                client.PushDatabase(Rdr);
                var records = GetRecordsFromRdr(docID, "H");
                if (records == null)
                    return "";
                foreach (var record in records)
                {
                    var res = record.Fields.GetField("40").Where(
                        field =>
                            field.HaveSubField('A') && field.GetSubFieldText('F', 0).StartsWith("*") &&
                            field.GetSubFieldText('H', 0) == docID).ToArray();
                    if (res.Length > 0)
                        return res[0].GetSubFieldText('E', 0);
                }
                return "";
            }
            catch
            {
                return null;
            }
            finally
            {
                client.PopDatabase();
            }
        }

        /// <summary>
        /// Получить дату возврата
        /// </summary>
        /// <param name="docID"></param>
        /// <param name="record"></param>
        /// <returns></returns>
        private string GetDocDuedate(string docID, IrbisRecord record)
        {
            // Uses the already loaded reader record; if it has no active loan for docID, indexing
            // the empty array throws and the method returns null, and a loan without ^E gives "".
            if (!Connect())
                return null;
            try
            {
                client.PushDatabase(Rdr);
                var res = record.Fields.GetField("40").Where(
                        field =>
                            field.HaveSubField('A') && field.HaveSubField('F') && field.GetSubFieldText('F', 0).StartsWith("*") && field.HaveSubField('H') &&
                            field.GetSubFieldText('H', 0) == docID).ToArray();
                return res[0].HaveSubField('E') ? res[0].GetSubFieldText('E', 0) : "";
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                client.PopDatabase();
            }
        }

        /// <summary>
        /// Получить записи пользователей из ридера
        /// </summary>
        /// <param name="id"> Идентификатор читателя или экз-ра</param>
        /// <param name="queryType"> Тип идентификатора читателя или экз-ра</param>
        /// <returns></returns>
        public IrbisRecord[] GetRecordsFromRdr(string id, string queryType)
        {
            // Returns every reader matching the prefixed term, tagged with Rdr; null when the
            // query cannot be built, the search keeps throwing, or the outer block fails.
            IrbisRecord[] rec = null;
            var cont = true;
            var attempt = 0;
            // An id rejected by BuildTermQuery returns null before the connection is touched.
            var query = BuildTermQuery(queryType, id);
            if (query == null)
                return null;
            try
            {
                client.PushDatabase(Rdr);
                // A non-null result breaks out, a null result stops without retry, and an
                // exception disconnects, reconnects and counts an attempt, ending after
                // countTryGetRecord (3) failures.
                while (cont)
                {
                    try
                    {
                        rec = client.SearchRead(query);
                        if (rec != null)
                            break;
                        cont = false;
                    }
                    catch
                    {
                        cont = true;
                        attempt++;
                        client.Disconnect();
                        Connect();
                        if (attempt >= countTryGetRecord)
                            break;
                    }
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                client.PopDatabase();
            }
            if (rec != null)
            {
                // Setting Database lets WriteRecord later push the right database for these
                // records.
                foreach (var ird in rec)
                {
                    ird.Database = Rdr;
                }
            }
            return rec;
        }

        /// <summary>
        /// Получить записи пользователей из ридера
        /// </summary>
        /// <param name="id"> Идентификатор читателя или экз-ра</param>
        /// <param name="queryType"> Тип идентификатора читателя или экз-ра</param>
        /// <returns></returns>
        public IrbisRecord GetRecordFromRdr(string id, string queryType)
        {
            // Single-record variant of GetRecordsFromRdr with the same retry rules; the first hit
            // is returned at once, tagged with Rdr.
            IrbisRecord rec = null;
            var cont = true;
            var attempt = 0;
            var query = BuildTermQuery(queryType, id);
            if (query == null)
                return null;
            try
            {
                client.PushDatabase(Rdr);
                while (cont)
                {
                    try
                    {
                        // Only the first record of the result is kept when several readers match
                        // the term.
                        rec = client.SearchRead(query).FirstOrDefault();
                        if (rec != null)
                        {
                            rec.Database = Rdr;
                            return rec;
                        }
                        cont = false;
                    }
                    catch (Exception)
                    {
                        cont = true;
                        client.Disconnect();
                        Connect();
                        attempt++;
                        if (attempt >= countTryGetRecord)
                            break;
                    }
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                client.PopDatabase();
            }
            if (rec != null)
                rec.Database = Rdr;
            return rec;
        }

        /// <summary>
        /// Получить записи из Бд RQST
        /// </summary>
        /// <param name="id"> Штрих-код экземпляра</param>
        /// <returns></returns>
        public IrbisRecord GetRecordFromRqst(string id)
        {
            // The id is placed inside single quotes of a sequential-search expression, so null or
            // any id with a quote returns null without searching.
            IrbisRecord rec = null;
            var cont = true;
            var attempt = 0;
            if (id == null || id.IndexOf('\'') >= 0)
                return null;
            try
            {
                client.PushDatabase(Rqst);
                while (cont)
                {
                    try
                    {
                        // Finds Rqst records whose field 30 equals id and that have a non-empty
                        // 910^H, then keeps the first without field 41; an empty result ends the
                        // loop with null.
                        rec = client.SequentialSearchRead(null, "V30:'"+ id+"' and V910^H <> ''").Where(r => r.HaveNotField("41")).FirstOrDefault();
                        cont = false;
                    }
                    catch (Exception)
                    {
                        cont = true;
                        client.Disconnect();
                        Connect();
                        attempt++;
                        if (attempt >= countTryGetRecord)
                            break;
                    }
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                client.PopDatabase();
            }
            if (rec != null)
                rec.Database = Rqst;
            return rec;

        }

        /// <summary>
        /// Получить запись из БД по ID экз-ра
        /// </summary>
        /// <param name="id"> ID экземпляра/книги в Бд</param>
        /// <param name="queryType"> Тип идентификатора</param>
        /// <returns></returns>
        public IrbisRecord GetRecordFromDBs(string id, string queryType = "IN")
        {
            // Tries each catalogue database in order and returns the first hit, tagged with its
            // database; an exception outside the retry loop returns null at once, without trying
            // the remaining databases.
            IrbisRecord rec = null;
            var db = "";
            var query = BuildTermQuery(queryType, id);
            if (query == null)
                return null;
            // With an empty DBs array no search is made, and the "I" fallback below also returns
            // null.
            for (var j = 0; j < DBs.Length; j++)
            {
                db = DBs[j];
                var cont = true;
                // The attempt counter restarts for every database, so each may get up to
                // countTryGetRecord tries.
                var attempt = 0;;
                try
                {
                    client.PushDatabase(DBs[j]);
                    while (cont)
                    {
                        try
                        {
                            rec = client.SearchRead(query).FirstOrDefault();
                            if (rec != null)
                            {
                                rec.Database = DBs[j];
                                return rec;
                            }
                            cont = false;
                        }
                        catch (Exception)
                        {
                            cont = true;
                            attempt++;
                            client.Disconnect();
                            Connect();
                            if (attempt >= countTryGetRecord)
                                break;
                        }
                    }
                }
                catch
                {
                    return null;
                }
                finally
                {
                    client.PopDatabase();
                }
            }
            // When no database has the copy under the given prefix (default "IN"), the search is
            // repeated once with prefix "I". The repeated call passes "I", so it does not recurse
            // again, and the record it returns already carries the database it was found in.
            if (rec == null && queryType != "I")
                rec = GetRecordFromDBs(id, "I");
            // db holds the last database tried; the assignment only applies to a record that has
            // no database set.
            if (rec != null && rec.Database == null)
                rec.Database = db;
            return rec;
        }

        

        /// <summary>
        /// Сохраниьт информацию по записи в ИРБИС
        /// </summary>
        /// <param name="record"> Информация читателя или документа</param>
        /// <returns></returns>
        public bool WriteRecord(IrbisRecord record)
        {
            // Up to countTryGetRecord tries without reconnecting between them; the finally block
            // pops the pushed database after a success and after each failed try.
            for (int i = 0; i < countTryGetRecord; i++)
            {
                try
                {
                    client.PushDatabase(record.Database);
                    client.WriteRecord(record, false, true);
                    return true;
                }
                catch
                {
                    SaveIrbisLog("Ошибка записи");
                    continue;
                }
                finally
                {
                    client.PopDatabase();
                }
            }
            return false;
        }



        /// <summary>
        /// Connects only if the client is not already connected, then gathers name, shelf data,
        /// state and, for copies on loan, the holder and due date.
        /// </summary>
        public DocInfo GetDocInfo(string docID)
        {
            if (!client.Connected && !Connect())
                return null;
            var cipher = "";
            var inv = "";
            var docType = "";
            var location = "";
            var record = GetRecordFromDBs(docID);
            if (record == null)
                return null;
            RecordField field = null;
            cipher = record.FM("903");
            // The copy's 910 field is matched by barcode in ^H first, then by inventory number in
            // ^B, so docID may be either.
            field = record.Fields.GetField("910")
                .Where(field1 => field1.GetSubFieldText('H', 0) == docID)
                .FirstOrDefault();
            if (field == null)
            {
                field = record.Fields.GetField("910")
                    .Where(field1 => field1.HaveSubField('B') && field1.GetSubFieldText('B', 0) == docID)
                    .FirstOrDefault();
            }
            client.PushDatabase(record.Database);
            // The "@brief" format gives the short description; line breaks are removed so the name
            // stays on one line.
            var name = client.FormatRecordDatabase(record.Database, "@brief", record.Mfn).Replace("\n", "").Replace("\r", "");
            var docstate = GetDocState(docID, record);
            string duedate = "";
            string holder_id = "";
            // A null or "03" state skips the holder lookup, leaving holder and due date empty.
            if (docstate != null && docstate != "03")
            {
                var _record = GetDocHolder(docID);
                if (_record == null)
                {
                    holder_id = "";
                    // Without a holder record the due date becomes a fixed early date in
                    // dd.MM.yyyy form, while a found holder gives the raw ^E text in yyyyMMdd
                    // form.
                    duedate = new DateTime(1990, 1, 1).ToString("dd.MM.yyyy");
                }
                else
                {
                    holder_id = _record.FM("30");
                    duedate = GetDocDuedate(docID, _record);//Вернем дату возрата
                    SaveIrbisLog("Книга [" + docID + "], дата возврата: " + duedate);
                }
            }
            SaveIrbisLog("Книга [" + docID + "], статус: " + docstate);
            if (field != null)
            {
                // Location comes from 910^D and inventory number from 910^B of the matched field;
                // without a matched field both are returned empty.
                location = field.GetSubFieldText('D', 0);
                inv = field.GetSubFieldText('B', 0);
                return new DocInfo(name, duedate, inv, cipher, location, docstate, holder_id, docType, true);
            }
            return new DocInfo(name, duedate, "", cipher, "", docstate, holder_id, docType, true);
        }

        /// <summary>
        /// Finds the first 910 field whose ^H or ^h equals docID and maps its first ^A: "0" gives
        /// "03", any other value gives "04"; null when the record is null or no such field has ^A.
        /// </summary>
        public string GetDocState(string docID, IrbisRecord record)
        {
            if (record == null)
                return null;
            foreach (var field in record.Fields)
            {
                if (field.Tag == "910")
                {
                    var isbis = false;
                    foreach (var subfield in field.SubFields)
                        if (subfield.Code == 'H' || subfield.Code == 'h')
                            if (subfield.Text == docID)
                                isbis = true;
                    // A matching field without ^A is skipped and the search continues with later
                    // 910 fields.
                    if (isbis)
                    {
                        foreach (var subfield in field.SubFields)
                        {
                            if (subfield.Code == 'A')
                            {
                                switch (subfield.Text)
                                {
                                    case "0":
                                        {
                                            return ("03");
                                        }
                                    default:
                                        {
                                            return ("04");
                                        }
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Convenience overload that looks the copy up in the catalogue databases first; an unknown
        /// copy gives null.
        /// </summary>
        public string GetDocState(string docID)
        {
            var record = GetRecordFromDBs(docID);
            return GetDocState(docID, record);
        }

        /// <summary>
        /// Builds an exact term query, e.g. prefix "RI" and value "123" give "RI=123" wrapped in
        /// double quotes; null is returned for null values, values containing a double quote, or
        /// values ending in "$".
        /// </summary>
        private static string BuildTermQuery(string prefix, string value)
        {
            if (value == null || value.IndexOf('"') >= 0 || value.EndsWith("$"))
                return null;
            return "\"" + prefix + "=" + value + "\"";
        }

        /// <summary>
        /// Left-pads to two digits: 5 gives "05", 12 stays "12", and longer values are returned
        /// unchanged.
        /// </summary>
        private string IntToStr(int val)
        {
            var res = val.ToString();
            if (res.Length > 2)
                return res;
            return new string('0', 2 - res.Length) + res;
        }

        /// <summary>
        /// Builds the loan field 40 written to the reader on checkout; ^F "******" marks it active,
        /// and ^D, ^1, ^A and ^V are later compared by IsRecordExists to recognise this exact
        /// field.
        /// </summary>
        private RecordField GetChecoutedRecordField(string shif, string chz, string db, string bookID, string bookName, string inv, DateTime dueDate)
        {
            var fld = new RecordField("40");
            fld.SubFields.Add(new SubField('F', "******"));
            fld.SubFields.Add(new SubField('A', shif));
            fld.SubFields.Add(new SubField('B', inv));
            fld.SubFields.Add(new SubField('K', chz));
            fld.SubFields.Add(new SubField('V', String.IsNullOrEmpty(place) ? "*" : place));
            fld.SubFields.Add(new SubField('D', DateTime.Now.ToString("yyyyMMdd")));
            // Time of issue as HHmmss from IntToStr, e.g. 9:05:07 becomes "090507".
            fld.SubFields.Add(new SubField('1', IntToStr(DateTime.Now.Hour)+IntToStr(DateTime.Now.Minute)+IntToStr(DateTime.Now.Second)));
            fld.SubFields.Add(new SubField('E', dueDate.ToString("yyyyMMdd")));
            fld.SubFields.Add(new SubField('G', db));
            fld.SubFields.Add(new SubField('H', bookID));
            fld.SubFields.Add(new SubField('I', chargePerson));
            fld.SubFields.Add(new SubField('C', bookName));
            return fld;
        }

        /// <summary>
        /// True when any given loan has the same issue date, time, cipher and place as recToFind;
        /// an exception also yields true, which lets Checkout carry on.
        /// </summary>
        private bool IsRecordExists(RecordField[] records, RecordField recToFind)
        {
            try
            {
                return records.Any(rec =>
                    rec.GetSubFieldText('D', 0) == recToFind.GetSubFieldText('D', 0) &&
                    rec.GetSubFieldText('1', 0) == recToFind.GetSubFieldText('1', 0) &&
                    rec.GetSubFieldText('A', 0) == recToFind.GetSubFieldText('A', 0) &&
                    rec.GetSubFieldText('V', 0) == recToFind.GetSubFieldText('V', 0));
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Writes nothing unless ShowLog is on; isFirst prepends a blank line so each operation
        /// starts a new block, and file errors are ignored.
        /// </summary>
        private void SaveIrbisLog(string msg, bool isFirst = false)
        {
            if (!RfidStation.Params.ShowLog)
                return;
            try
            {
                File.AppendAllText(logPath, (isFirst ? Environment.NewLine : "") + DateTime.Now.ToString() + "\t" + msg + Environment.NewLine);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Order: find the copy, check its state, find its 910 field, find the reader, apply age
        /// control, add the loan to the reader and write it, then mark the copy as issued and write
        /// it.
        /// </summary>
        public CheckoutResult Checkout(string clientID, string bookID)
        {
            SaveIrbisLog("Выдача экземпляра '" + bookID + "' читателю '" + clientID + "'", true);
            var record = GetRecordFromDBs(bookID);
            if (record == null)
            {
                SaveIrbisLog("Экземпляр '" + bookID + "' не найден, ошибка выдачи");
                return new CheckoutResult { Name = "", Result = false, DueDate = DateTime.Now };
            }
            // Only copies in state null or "03" can be issued; "04" means the copy is already out.
            var docstate = GetDocState(bookID, record);
            if (docstate != null && docstate != "03")
            {
                SaveIrbisLog("Экземпляр '" + bookID + "' имеет статус '" + docstate + "' и не доступен для выдачи");
                return new CheckoutResult { Name = "", Result = false, DueDate = DateTime.Now };
            }
            try
            {
                // Picks the 910 field whose ^H equals the barcode; without one the copy cannot be
                // marked as issued, so the checkout stops here.
                var dfield =
                    record.Fields.GetField("910")
                        .GetField('H', bookID)
                        .FirstOrDefault();
                if (dfield == null)
                {
                    SaveIrbisLog("У экземпляра '" + bookID + "' не найдена запись со штрих-кодом");
                    return new CheckoutResult {Name = "", Result = false, DueDate = DateTime.Now};
                }
                var bookName = client.FormatRecordDatabase(record.Database, "@brief", record.Mfn).TrimEnd('\r', '\n');
                var location = dfield.HaveSubField('D') ? dfield.GetSubFieldText('D', 0) : "";
                var inv = dfield.HaveSubField('B') ? dfield.GetSubFieldText('B', 0) : "";
                var cipher = record.FM("903");
                var reader = GetRecordFromRdr(clientID, "RI");
                if (reader == null)
                {
                    SaveIrbisLog("Читатель '" + clientID + "' не найден");
                    return new CheckoutResult { Name = "", Result = false, DueDate = DateTime.Now };
                }
                var user = ReaderInfo.Parse(reader);
                // Birthdate must parse as an integer year; age is the current year minus it,
                // reduced by one in January to June, e.g. born 18 years ago gives 17 in March and
                // 18 in September against a limit of 18.
                if (user != null && ageControl)
                {
                    string birthdate = user.Birthdate;
                    int d;
                    // With age control on, a missing or non-numeric birth year refuses the
                    // checkout.
                    if (birthdate == null || !int.TryParse(birthdate, out d))
                    {
                        return new CheckoutResult { Name = "", Result = false, DueDate = DateTime.Now };
                    }
                    int age = DateTime.Now.Year - d;
                    int plus = DateTime.Now.Month > 6 ? 0 : 1;
                    if (age - plus < GetBookCenz(record))
                        return new CheckoutResult { Name = "", Result = false, DueDate = DateTime.Now };
                }
                // The due date comes from DateConverter.GetReturnDate and goes both into 40^E and
                // into the result.
                var returnDate = DateConverter.GetReturnDate();
                var newRecord =
                    GetChecoutedRecordField(cipher, location, record.Database, bookID, bookName, inv, returnDate);
                // The loan field is added to the loaded reader record in memory before it is
                // written.
                reader.Fields.Add(newRecord);
                // After a reported failure the reader is re-read; checkout proceeds only if an
                // active loan for this barcode matches the new field's date, time, cipher and
                // place.
                if (!WriteRecord(reader))
                {
                    SaveIrbisLog("Ошибка сохранения у читателя '" + clientID +
                              "' информации о выдаче экземпляра '" + bookID + "'");
                    bool isRecordExists = false;
                    try
                    {
                        SaveIrbisLog("Проверяем запись читателя");
                        var rdr = GetRecordFromRdr(clientID, "RI");
                        if (rdr != null)
                        {
                            var chargedrecords = rdr.Fields.GetField("40").Where(
                            field =>
                                field.HaveSubField('A') && field.HaveSubField('F') && field.GetSubFieldText('F', 0).StartsWith("*") && field.HaveSubField('H') &&
                                field.GetSubFieldText('H', 0) == bookID).ToArray();
                            SaveIrbisLog("Книг на руках: " + chargedrecords.Count());
                            if (chargedrecords != null)
                            {
                                if (IsRecordExists(chargedrecords, newRecord))
                                {
                                    isRecordExists = true;
                                    SaveIrbisLog("Запись найдена");
                                }
                                else
                                    SaveIrbisLog("Запись не найдена");
                            }
                        }
                        else
                        {
                            SaveIrbisLog("Не удалось загрузить инфу о читателе");
                        }
                    }
                    catch
                    {
                        
                    }
                    if (isRecordExists == false)
                    {
                        return new CheckoutResult { Name = "", Result = false, DueDate = DateTime.Now };
                    }
                }
                // Setting 910^A to "1" makes GetDocState return "04" for this copy from now on.
                dfield.SetSubField('A', "1");
                int factoresid;
                // Field 999 is read as an integer, with a missing or non-numeric value counting as
                // 0, and written back incremented by one.
                int.TryParse(record.FM("999"), out factoresid);
                factoresid++;
                record.SetField("999", factoresid.ToString());
                // When this write fails the reader record already holds the loan, and the method
                // still returns failure.
                if (WriteRecord(record))
                {
                    SaveIrbisLog("Экземпляр '" + bookID + "' УСПЕШНО выдан читателю '" + clientID + "'!");
                    return new CheckoutResult { Result = true, Name = bookName, DueDate = returnDate };
                }
                SaveIrbisLog("Ошибка изменения статуса экземпляра '" + bookID + "'");
            }
            catch (Exception e)
            {
                SaveIrbisLog("ОШИБКА ВЫДАЧИ : " + e.Message);
            }
            return new CheckoutResult { Result = false, Name = "", DueDate = DateTime.Now };
        }

        /// <summary>
        /// Order: read the copy and its state, find the reader holding it, close the loan in
        /// memory, write the reader, then reset the copy's 910^A and write the copy.
        /// </summary>
        public CheckinResult Checkin(string docID)
        {
            SaveIrbisLog("Возврат экземпляра '" + docID + "'", true);
            var bookRecord = GetRecordFromDBs(docID);
            // A copy not found in the catalogue gives state null, which does not block the return.
            var docstate = GetDocState(docID, bookRecord);
            // State "03" means the copy is on the shelf, so there is nothing to return.
            if (docstate != null && docstate == "03")
            {
                SaveIrbisLog("Экземпляр '" + docID + "' имеет статус '" + docstate + "' и не доступен для возврата");
                return new CheckinResult { ClientID = "", Result = false };
            }
            var chargedRecord = GetDocHolder(docID);
            if (chargedRecord == null)
            {
                SaveIrbisLog("Владелец экземпляра '" + docID + "' не найден, возврат невозможен");
                return new CheckinResult { Result = false, ClientID = "" };
            }
            RecordField checkineedRecord;
            // Rewrites the matched loan field inside chargedRecord, so the write that follows
            // stores the closed loan.
            if (!GetCheckinedRecord(chargedRecord, docID, out checkineedRecord))
            {
                SaveIrbisLog("Ошибка генерации CheckinedRecord");

                return new CheckinResult { Result = false, ClientID = "" };
            }
            try
            {
                // After a reported failure the reader is re-read and the return counts only if a
                // loan for docID carries the same ^F date and ^2 time as the closed field.
                var written = WriteRecord(chargedRecord);
                if (!written)
                {
                    SaveIrbisLog("Ошибка изменения информации в записи читателя '" + chargedRecord.FM("30") + "'");
                    bool isRecordExists = false;
                    try
                    {
                        SaveIrbisLog("Проверяем запись читателя");
                        var rdr = GetRecordFromRdr(chargedRecord.FM("30"), "RI");
                        if (rdr != null)
                        {
                            var chargedrecords = rdr.Fields.GetField("40").Where(
                            field =>
                                field.HaveSubField('A') && field.HaveSubField('H') &&
                                field.GetSubFieldText('H', 0) == docID).ToArray();
                            SaveIrbisLog("Книг на руках: " + chargedrecords.Count());
                            if (chargedrecords != null)
                            {
                                if (IsCheckined(chargedrecords, checkineedRecord))
                                {
                                    isRecordExists = true;
                                    SaveIrbisLog("Запись найдена");
                                }
                                else
                                    SaveIrbisLog("Запись not найдена");
                            }
                        }
                        else
                        {
                            SaveIrbisLog("Не удалось загрузить инфу о читателе");
                        }
                    }
                    catch
                    {
                        
                    }
                    if (isRecordExists == false)
                    {
                        return new CheckinResult { Result = false, ClientID = "" };
                    }
                }
                // The copy's 910 field is matched by ^H only; a null bookRecord yields a null
                // field through the null-conditional.
                var bookField =
                    bookRecord?.Fields.GetField("910")
                        .Where(field1 => field1.GetSubFieldText('H', 0) == docID)
                        .FirstOrDefault();
                // A copy missing from the catalogue or without 910^H docID has no status to reset,
                // and the closed loan stands.
                if (bookField == null)
                    written = true;
                // Setting ^A to "0" makes GetDocState return "03" again for this copy.
                bookField?.SetSubField('A', "0");
                // Up to countTryGetRecord calls, each making up to countTryGetRecord tries inside
                // WriteRecord, so at most nine write attempts.
                for (int i = 0; i < countTryGetRecord && bookField != null; i++)
                {
                    written = WriteRecord(bookRecord);
                    if (written)
                        break;
                }
                if (written)
                {
                    SaveIrbisLog("Экземпляр '" + docID + "' УСПЕШНО возвращен!");
                    // ClientID is field 30 of the reader who held the copy.
                    return new CheckinResult { ClientID = chargedRecord.FM("30"), Result = true };
                }
                SaveIrbisLog("Не удалось изменить статус экземпляра '" + docID + "'");
            }
            catch (Exception e)
            {
                SaveIrbisLog("ОШИБКА ВОЗВРАТА : " + e.Message);
            }
            return new CheckinResult { Result = false, ClientID = "" };
        }

        /// <summary>
        /// Finds, among readers found by the H prefix, the first with an active loan whose ^H
        /// equals docID; null when not connected, none match, or the search throws.
        /// </summary>
        private IrbisRecord GetDocHolder(string docID)
        {
            if (!Connect())
                return null;
            try
            {
                client.PushDatabase(Rdr);
                var readers = GetRecordsFromRdr(docID, "H");
                if (readers == null)
                    return null;
                foreach (var record in readers)
                {
                    var rq = record.Fields.GetField("40").Where(
                        field =>
                            field.HaveSubField('A') && field.HaveSubField('F') && field.GetSubFieldText('F', 0).StartsWith("*") && field.HaveSubField('H') &&
                            field.GetSubFieldText('H', 0) == docID).FirstOrDefault();
                    if (rq != null)
                        return record;
                }
            }
            catch (Exception)
            {
                
            }
            finally
            {
                client.PopDatabase();
            }
            return null;
        }

        /// <summary>
        /// Closes the active loan for docID: ^F gets today's date in yyyyMMdd form, removing the
        /// "*" marker, ^2 gets the time as HHmmss, and ^C (the book name) is removed; false when no
        /// active loan exists.
        /// </summary>
        private bool GetCheckinedRecord(IrbisRecord record, string docID, out RecordField fields)
        {
            fields = record.Fields.GetField("40").Where(
                        field =>
                            field.HaveSubField('A') && field.HaveSubField('F') && field.GetSubFieldText('F', 0).StartsWith("*") && field.HaveSubField('H') &&
                            field.GetSubFieldText('H', 0) == docID).FirstOrDefault();
            if (fields == null)
                return false;
            fields.SetSubField('F', DateTime.Now.ToString("yyyyMMdd"));
            fields.AddSubField('2', IntToStr(DateTime.Now.Hour) + IntToStr(DateTime.Now.Minute) + IntToStr(DateTime.Now.Second));
            if (fields.HaveSubField('C'))
                fields.RemoveSubField('C');
            return true;
        }

        /// <summary>
        /// Compares only the return date ^F and time ^2 written by GetCheckinedRecord; an exception
        /// counts as not found.
        /// </summary>
        private bool IsCheckined(RecordField[] records, RecordField recToFind)
        {
            try
            {
                return records.Any(rec =>
                    rec.GetSubFieldText('F', 0) == recToFind.GetSubFieldText('F', 0) &&
                    rec.GetSubFieldText('2', 0) == recToFind.GetSubFieldText('2', 0));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists field 903 of every Rqst record found by the reader's RI term; every failure path
        /// returns the list as filled so far, usually empty.
        /// </summary>
        public List<string> GetRequestedDocs(string clientID)
        {
            var reserved = new List<string>();
            var query = BuildTermQuery("RI", clientID);
            if (query == null)
                return reserved;
            if (!Connect())
                return reserved;
            try
            {
                client.PushDatabase(Rqst);
                var reservedRecords = client.SearchRead(query);
                if (reservedRecords == null)
                    return reserved;
                foreach (var record in reservedRecords)
                    reserved.Add(record.FM("903"));
            }
            catch (Exception)
            {
                return reserved;
            }
            finally
            {
                client.PopDatabase();
            }
            return reserved;
        }

        /// <summary>
        /// Builds a sequential query on field 691 from the first field 90 of the reader; a missing
        /// reader or field 90 throws and ends in the catch with an empty list.
        /// </summary>
        public List<string> GetRecomendedDocs(string clientID)
        {
            var recomended = new List<string>();
            try
            {
                // The local string named client hides the connection field inside this method
                // only; GetRecordsFromDBsByQuery still uses the field.
                string id = "";
                string client = "";
                string date = "";
                string chz = "";
                string fio = "";
                var readerRecord =
                    GetRecordFromRdr(clientID, "RI")
                    .Fields.GetField("90").ToArray()[0];
                if (readerRecord != null)
                {
                    id = readerRecord.GetSubFieldText('F', 0);
                    client = readerRecord.GetSubFieldText('O', 0);
                    date = readerRecord.GetSubFieldText('V', 0);
                    chz = readerRecord.GetSubFieldText('C', 0);
                    fio = readerRecord.GetSubFieldText('A', 0);
                }
                // Each subfield value of field 90 is quoted inside the expression, so all five
                // must match for a catalogue record to be returned.
                var formatted = $"V691^F: '{id}' and V691^C: '{chz}' and V691^V: '{date}' and V691^A: '{fio}' and V691^O: '{client}'";
                foreach (var record in GetRecordsFromDBsByQuery(formatted))
                    recomended.Add(record.FM("903"));
                return recomended;
            }
            catch
            {
                return recomended;
            }
        }

        /// <summary>
        /// Keep-alive run by the timer: Connect reconnects a dropped session first, NoOp errors are
        /// ignored, and a garbage collection is forced after each ping.
        /// </summary>
        private void SendNoOp()
        {
            try
            {
                if (!Connect())
                    return;
                try
                {
                    client.NoOp();
                }
                catch
                {
                }
                GC.Collect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true at once when connected; otherwise connects and, only on the first success,
        /// reads place and, if debt checks are on, the debt formats from the ini.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (client.Connected)
                {
                    return true;
                }
                client.Connect();
                if (!settingsWasLoaded)
                {
                    LoadSettings();
                    // LoadSettings has already set settingsWasLoaded, so debt settings are also
                    // read only on that first connection.
                    if (needCheckDebts)
                        LoadDebtSettings();

                }
            }
            catch
            {
            }
            // Exceptions from Connect are swallowed; the caller only sees the resulting Connected
            // flag.
            return client.Connected;
        }

        /// <summary>
        /// Pings the host first, with Host parsed as an IP address and a 2000 ms timeout; an
        /// unanswered ping returns false without disconnecting.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                var pingSender = new Ping();
                var reply = pingSender.Send(System.Net.IPAddress.Parse(client.Host), 2000); //2 sec pause
                if (reply.Status != IPStatus.Success)
                {
                    return false;
                }
                // Already disconnected counts as success; a Host that is not an IP address throws
                // in Parse and falls through to the final check.
                if (!client.Connected) return true;
                client.Disconnect();
            }
            catch
            {
            }
            return !client.Connected;
        }

        /// <summary>
        /// The finalizer runs the same ping-then-disconnect sequence.
        /// </summary>
        ~Irbis()
        {
            Disconnect();
        }

        /// <summary>
        /// Reports only the client's connection flag; no query is sent to the server.
        /// </summary>
        public bool IsDbOk
        {
            get
            {
                return IsConnected;
            }
        }

        /// <summary>
        /// Finds the reader's first active loan whose ^H equals itemID, stamps today's date in ^L,
        /// sets ^E to the new due date and writes the reader; false when the reader or loan is
        /// missing or the write keeps failing.
        /// </summary>
        public bool Renew(string itemID, string clientId, DateTime date, out string message)
        {
            message = "";
            try
            {
                client.PushDatabase(Rdr);
                var reader = GetRecordFromRdr(clientId, "RI");
                if (reader == null)
                    return false;
                foreach (var field in reader.Fields.GetField("40").ToArray())
                {
                    if (field.GetSubFieldText('F', 0).StartsWith("*") && field.GetSubFieldText('H', 0) == itemID)
                    {
                        // ^L holds the last renewal date; with onlyOneRenew a loan that already
                        // has it cannot be renewed again.
                        if (field.HaveSubField('L'))
                        {
                            if (onlyOneRenew)
                                return false;
                            field.SetSubField('L', DateTime.Now.ToString("yyyyMMdd"));
                        }
                        else
                            field.AddSubField('L', DateTime.Now.ToString("yyyyMMdd"));
                        field.SetSubField('E', date.ToString("yyyyMMdd"));
                        bool needWrite = true;
                        int attempt = 0;
                        // Attempts 0, 1 and 2 try to write, reconnecting after each failure; at
                        // attempt 3 the loop stops with needWrite still true, so the method
                        // returns false.
                        while (needWrite)
                        {
                            if (attempt == countTryGetRecord)
                                break;
                            try
                            {
                                client.WriteRecord(reader, false, true);
                                needWrite = false;
                            }
                            catch
                            {
                                needWrite = true;
                                client.Disconnect();
                                Connect();
                            }
                            attempt++;
                        }
                        return !needWrite;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                client.PopDatabase();
            }
        }

        /// <summary>
        /// Искать записи через SequentialSearchRead во всех БД, указанных в конфиге
        /// </summary>
        /// <param name="query">Запрос не в стандартной кодировке ANSI, а в UTF-8</param>
        /// <returns></returns>
        private IrbisRecord[] GetRecordsFromDBsByQuery(string query)
        {
            // Runs the same sequential query on every catalogue database, reads the found records
            // and tags each with its database; any exception outside the search retry returns null
            // for the whole call.
            List<IrbisRecord> records = new List<IrbisRecord>();
            try
            {
                for (int i = 0; i < DBs.Length; i++)
                {
                    IrbisRecord[] rs = null;
                    client.PushDatabase(DBs[i]);
                    int[] mfn = null;
                    // Up to countTryGetRecord tries; a null result or an exception, which also
                    // reconnects, moves on to the next try.
                    for (int j = 0; j < countTryGetRecord; j++)
                    {
                        try
                        {
                            mfn = client.SequentialSearch(null, 100, 1, 1, 999999, query);
                            if (mfn != null)
                                break;
                        }
                        catch
                        {
                            client.Disconnect();
                            Connect();
                        }
                    }
                    if (mfn != null && mfn.Length > 0)
                    {
                        rs = client.ReadRecords(mfn);
                        if (rs != null)
                        {
                            foreach (var r in rs)
                                r.Database = DBs[i];
                            records.AddRange(rs);
                        }
                    }
                    client.PopDatabase();
                }
            }
            catch (Exception)
            {
                return null;
            }
            return records.ToArray();
        }

        /// <summary>
        /// Получить инфорацию о долге у пользователя
        /// </summary>
        /// <param name="record">Запись с информацией о пользователе</param>
        /// <returns></returns>
        public UserDebt GetUserDebts(IrbisRecord record)
        {
            // Each format is expected to print "1" when allowed; any other text becomes the
            // refusal message shown to the reader.
            string res;
            UserDebt debt = new UserDebt();
            if (useReturnDebtMode)
            {
                // Without a return format, overdue loans decide CanReturn, and ReturnMsg is filled
                // even when returning is allowed.
                if (!string.IsNullOrEmpty(returnDebtFormat))
                {
                    res = client.FormatRecordDatabase(record.Database, returnDebtFormat, record.Mfn).Replace("\n", "").Replace("\r", "");
                    debt.CanReturn = res == "1" ? true : false;
                    debt.ReturnMsg = res == "1" ? "" : res;

                }
                else
                {
                    debt.CanReturn = !IsUserHaveOverdueBooks(record);
                    debt.ReturnMsg = "Возврат недоступен. Необходимо погасить задолженность";
                }
            }
            // CanTake and TakeMsg are only set when a take format is configured; otherwise they
            // keep UserDebt's initial values.
            if (!string.IsNullOrEmpty(takeDebtFormat))
            {
                res = client.FormatRecordDatabase(record.Database, takeDebtFormat, record.Mfn).Replace("\n", "").Replace("\r", "");
                debt.CanTake = res == "1" ? true : false;
                debt.TakeMsg = res == "1" ? "" : res;
            }
            return debt;
        }

        /// <summary>
        /// Проверить, есть ли у пользователя просроченные книги
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private bool IsUserHaveOverdueBooks(IrbisRecord user)
        {
            // True as soon as an active loan has an ^E that parses as yyyyMMdd and is before
            // today; loans with a missing or unreadable ^E are skipped, and a null record gives
            // false.
            if (user == null)
                return false;
            // Забираем информацию о книгах пользователя
            var recordfield = user.Fields.GetField("40").Where(
                        field =>
                            field.HaveSubField('A') && field.HaveSubField('F') && field.GetSubFieldText('F', 0).StartsWith("*")).ToArray();
            foreach (var item in recordfield)
            {
                DateTime dueDate;
                if (item.HaveSubField('E') && DateTime.TryParseExact(item.GetSubFieldText('E', 0), "yyyyMMdd", null, DateTimeStyles.None, out dueDate))
                {
                    if (dueDate < DateTime.Now.Date)
                        return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Получить возрастной ценз издания
        /// </summary>
        /// <param name="book"></param>
        /// <returns></returns>
        public int GetBookCenz(IrbisRecord book)
        {
            // Formats the edition with "@cenz" and parses the line-break-free output, e.g. "12"
            // followed by a line break gives 12; empty or non-numeric output gives 18.
            int res = 18;
            if (!int.TryParse(client.FormatRecordDatabase(book.Database, "@cenz", book.Mfn).Replace("\n", "").Replace("\r", ""), out res))
                return 18;
            return res;
        }



    }
}
