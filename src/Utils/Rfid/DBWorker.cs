/*
 * Runs the station's database work on one background thread. Commands pushed into DbCommands are
 * handled in order by DBWorks, which connects once and then routes each command to a handler for
 * returning, taking, renewing, looking up or listing items. Each handler queries the main
 * IDataBase link or the second one, chosen by the current user's DbType, updates the shared
 * TagStore, and raises an event with the resulting TagInfo. Return and take also change the tag's
 * EAS bit through Rfidworker's reader, and reverse that change if the database call fails.
 * SetReturnMode, SetTakeMode, SetRenewMode or StartGettingBooks must run before their commands are
 * pushed, because they set the mode, clientId and the counters that decide when Complete fires.
 */
using BriviRix;
using RfidStation.Utils.AsyncData;
using RfidStation.Utils.Enums;
using RfidStation.Utils.SIP2;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace RfidStation.Utils.Rfid
{
    /// <summary>
    /// All handlers run on dbThread, so events raised here reach subscribers on that thread, not
    /// the UI thread.
    /// </summary>
    public class DBWorker
    {
        /// <summary>
        /// Main link: a SIP client when Params.UseSip2 is set, otherwise an Irbis client.
        /// </summary>
        private readonly IDataBase db;
        /// <summary>
        /// Second link, built only when both UseSip2 and IsUseSecondAbis are set, and null
        /// otherwise; some lookups check it for null before falling back to it.
        /// </summary>
        private readonly IDataBase db2;
        /// <summary>
        /// Filled by MainWorker and RfidWorker and drained only by DBWorks on dbThread, so commands
        /// are handled one at a time in push order.
        /// </summary>
        public AsyncPipe<DbCommand> DbCommands = new AsyncPipe<DbCommand>();
        /// <summary>
        /// Set by a failed or throwing connect and by InvalidateDB; while it is true, Reconnect
        /// tries to connect again.
        /// </summary>
        public bool IsError;
        /// <summary>
        /// Supplies the reader for EAS and power calls. SetReturn and SetTake need it for RFID tags
        /// unless Params.IsEasIgnore is set.
        /// </summary>
        public RfidWorker Rfidworker;
        /// <summary>
        /// IsBackground lets the process exit without this thread ending; the name carries
        /// App.DbId, which goes up by one for each instance.
        /// </summary>
        public readonly Thread dbThread;
        /// <summary>
        /// Decides which handler counts toward Complete and which path GetInfo takes. It starts as
        /// Default.
        /// </summary>
        private DBWorkerModes mode;
        private readonly TagStore store;
        /// <summary>
        /// Reader id used for checkout, renew and list queries. SetTakeMode, SetRenewMode and
        /// StartGettingBooks set it.
        /// </summary>
        private string clientId="";

        /// <summary>
        /// Complete fires when this count, raised by one after each handled item, equals
        /// operationCount exactly. For example, SetReturnMode(3) followed by three returns gives 1,
        /// 2, 3, and Complete fires after the third.
        /// </summary>
        private int currentOperationCount;
        /// <summary>
        /// Makes the first Reconnect call connect even when IsDbOpened already reports true.
        /// </summary>
        private bool firstLaunch = true;
        private int operationCount;
        /// <summary>
        /// Last status sent through StatusChanged. It starts false, so the first successful connect
        /// counts as a change.
        /// </summary>
        private bool prevStatus;

        /// <summary>
        /// Builds the links from Params without connecting them. The thread is created here but
        /// runs only after Start.
        /// </summary>
        public DBWorker(TagStore store)
        {
            if (Params.UseSip2)
            {
                this.db = new SIP(Params.DbIp, Params.DbPort, Params.DbLogin, Params.DbPassword, Params.DbName);
                if (Params.IsUseSecondAbis)
                {
                    db2 = new SIP(Params.DbIp2, Params.DbPort2, Params.DbLogin2, Params.DbPassword2, Params.DbName2);
                }
            }
            else
            {
                this.db = new Irbis(
                    $"host={Params.DbIp};port={Params.DbPort};user={Params.DbLogin};password={Params.DbPassword};Db={Params.DbName};arm=B;",
                    Params.Dbs, "RDR", "RQST", Params.TakingPlace, Params.UseNewDebtMode, Params.DbLogin,
                    Params.OnlyOneRenew, Params.UseAgeControl);
            }
            this.store = store;
            mode = DBWorkerModes.Default;
            dbThread = new Thread(DBWorks) { IsBackground = true, Name = "DB[" + App.DbId + "]" };
            App.DbId++;
        }

        /// <summary>
        /// With DbSecond this reads db2, which is null unless a second SIP link was configured.
        /// </summary>
        public bool IsDbOpened(DbType dbType = DbType.DbMain) => dbType == DbType.DbMain ? db.IsConnected : db2.IsConnected;

        /// <summary>
        /// Raised after every return with the TagInfo that TagStore.SetReturn gave back.
        /// </summary>
        public delegate void SetReturnEventHandler(TagInfo el);
        public event SetReturnEventHandler ReturnedBook;
        private void OnBookReturned(TagInfo el) => ReturnedBook?.Invoke(el);

        public delegate void SetTakeEventHandler(TagInfo el);
        public event SetTakeEventHandler TakeBook;
        private void OnBookTake(TagInfo el) => TakeBook?.Invoke(el);

        public delegate void SetRenewEventHandler(TagInfo el);
        public event SetRenewEventHandler RenewBook;
        private void OnBookRenew(TagInfo el) => RenewBook?.Invoke(el);

        /// <summary>
        /// Carries true when the main link is up.
        /// </summary>
        public delegate void StatusChangedEventHandler(bool status);
        public event StatusChangedEventHandler StatusChanged;
        private void OnStatusChanged(bool val) => StatusChanged?.Invoke(val);

        /// <summary>
        /// Raised when the counter reaches operationCount in the current mode, or at once when a
        /// list query finds no ids.
        /// </summary>
        public delegate void CompleteEventHandler();
        public event CompleteEventHandler Complete;
        private void OnComplete() => Complete?.Invoke();

        public delegate void GetBookInfoEventHandler(TagInfo el);
        public event GetBookInfoEventHandler GetBookInfo;
        private void OnGetBookInfo(TagInfo el) => GetBookInfo?.Invoke(el);

        /// <summary>
        /// Connects when the link is down, an error is set, or this is the first call. A false
        /// result or an exception from Connect sets IsError and disconnects. Returns true when
        /// there is no error.
        /// </summary>
        private bool Reconnect(DbType dbType = DbType.DbMain)
        {
            if (!IsDbOpened(dbType) || IsError || firstLaunch)
            {
                try
                {
                    IsError = !db.Connect();
                    if (IsError)
                    {
                        InvalidateDB();
                    }
                    firstLaunch = false;
                }
                catch
                {
                    InvalidateDB(dbType);
                }
            }

            // Raises StatusChanged only when the state differs from the last one reported.
            if ((!IsError) != prevStatus)
            {
                OnStatusChanged(!IsError);
                prevStatus = !IsError;
            }

            return !IsError;
        }

        /// <summary>
        /// IsError is set before Disconnect, so it stays set even if Disconnect throws; that
        /// exception is swallowed.
        /// </summary>
        private void InvalidateDB(DbType dbType = DbType.DbMain)
        {
            IDataBase d = dbType == DbType.DbMain ? db : db2;
            try
            {
                IsError = true;
                d.Disconnect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns this so that construction and start can be chained; Thread.Start throws if it is
        /// called a second time.
        /// </summary>
        public DBWorker Start()
        {
            dbThread.Start();
            return this;
        }

        /// <summary>
        /// Handles one returned item in order: overdue check, arming EAS, check-in, disarming EAS
        /// on failure, recording in the store, raising ReturnedBook, then counting toward Complete.
        /// </summary>
        private void SetReturn(DbCommand dbCommand)
        {
            CheckinResult res = null;
            TagInfo tag;
            bool isOverdue = false;
            // The due date is checked only when the tag disallows overdue returns. span.Days
            // truncates toward zero, so a due time 5 hours past gives 0 (not overdue), while 30
            // hours past gives -1 (overdue).
            if (!dbCommand.Tag.AllowReturnOverdueBooks)
            {
                TimeSpan span = dbCommand.Tag.DateReturn - DateTime.Now;
                isOverdue = span.Days < 0;
            }

            if (isOverdue)
            {
                // An overdue item is recorded as failed without contacting the database or
                // touching EAS.
                tag = store.SetReturn(dbCommand.Tag.Id, false);
            }
            else
            {
                bool isEasSetted = false;

                // Barcode items have no EAS bit, and IsEasIgnore skips EAS handling, so both go
                // straight to check-in.
                if (Params.IsEasIgnore || dbCommand.Tag.IsBarcode)
                    isEasSetted = true;
                else
                {
                    // Up to three attempts (i = 0, 1, 2) to set EAS; the loop stops at the first
                    // success.
                    for (int i = 0; i <= 2; i++)
                    {
                        if (Rfidworker.reader.SetEas(dbCommand.Tag.SN))
                        {
                            isEasSetted = true;
                            break;
                        }
                    }
                    // Restores the reader power, which SetEas raises when the reader uses power
                    // control.
                    Rfidworker.reader.SetPower();
                }

                bool resultSuccess = false;

                // If EAS could not be set, the item stays checked out and is recorded as failed
                // without a check-in.
                if (!isEasSetted)
                {
                    tag = store.SetReturn(dbCommand.Tag.Id, false);
                }
                else
                {
                    try
                    {

                        // With a signed-in user, that user's DbType picks the link. With no user,
                        // the main link is tried first, and db2 only when a second link is
                        // configured and the main check-in failed.
                        if (!string.IsNullOrEmpty(App.CurrentUser.Id))
                        {
                            res = App.CurrentUser.DbType == DbType.DbMain
                                ? db.Checkin(dbCommand.Tag.Id)
                                : db2.Checkin(dbCommand.Tag.Id);
                        }
                        else
                        {
                            res = db.Checkin(dbCommand.Tag.Id);
                            if (!res.Result&&Params.IsUseSecondAbis)
                            {
                                res = db2.Checkin(dbCommand.Tag.Id);
                            }
                        }

                        resultSuccess = res.Result;
                    }
                    catch
                    {
                        resultSuccess = false;
                    }


                    // Reverses the EAS change made above when check-in failed, with up to three
                    // attempts.
                    if (!resultSuccess && !Params.IsEasIgnore && !dbCommand.Tag.IsBarcode)
                    {
                        for (int i = 0; i <= 2; i++)
                        {
                            if (Rfidworker.reader.UnsetEas(dbCommand.Tag.SN))
                            {
                                break;
                            }
                        }
                    }

                    // The store's updated TagInfo is what ReturnedBook carries.
                    tag = store.SetReturn(dbCommand.Tag.Id, resultSuccess);
                }
            }

            OnBookReturned(tag);
            // Only Return mode counts returns; in other modes the event is still raised but
            // Complete is never fired from here.
            if (mode == DBWorkerModes.Return)
            {
                currentOperationCount++;
                if (currentOperationCount == operationCount)
                {
                    OnComplete();
                }
            }
        }

        /// <summary>
        /// Mirror of SetReturn: clears EAS, checks the item out to clientId, sets EAS again on
        /// failure, records the result, raises TakeBook, then counts in Take mode.
        /// </summary>
        private void SetTake(DbCommand dbCommand)
        {
            CheckoutResult resCheckout = null;
            bool isEasUnsetted = false;
            // EAS is left alone for barcodes, when IsEasIgnore is set, or when GetEasFromSip is on
            // and the lookup stored NeedUnsetEas as false.
            if (Params.IsEasIgnore || dbCommand.Tag.IsBarcode||(Params.GetEasFromSip&&!dbCommand.Tag.NeedUnsetEas))
                isEasUnsetted = true;
            else
            {
                for (var i = 0; i <= 2; i++)
                {
                    if (Rfidworker.reader.UnsetEas(dbCommand.Tag.SN))
                    {
                        isEasUnsetted = true;
                        break;
                    }
                }
            }

            bool resultSuccess = false;
            TagInfo res;
            if (!isEasUnsetted)
                res = store.SetTake(dbCommand.Tag.Id, false);
            else
            {
                try
                {
                    // Uses the clientId from SetTakeMode. The current user's DbType picks the
                    // link, and no other link is tried.
                    resCheckout = App.CurrentUser.DbType == DbType.DbMain
                        ? db.Checkout(clientId, dbCommand.Tag.Id)
                        : db2.Checkout(clientId, dbCommand.Tag.Id);

                    resultSuccess = resCheckout.Result;

                }
                catch
                {
                    resultSuccess = false;
                }


                // Setting EAS again gets two attempts (i = 0, 1) here, then the reader power is
                // restored.
                if (!resultSuccess && !Params.IsEasIgnore && !dbCommand.Tag.IsBarcode)
                {
                    for (var i = 0; i <= 1; i++)
                    {
                        if (Rfidworker.reader.SetEas(dbCommand.Tag.SN))
                        {
                            break;
                        }
                    }

                    Rfidworker.reader.SetPower();
                }

                res = store.SetTake(dbCommand.Tag.Id, resultSuccess);
                // The due date from the checkout reply replaces the store's return date. If
                // Checkout threw, resCheckout is null and the store's value is kept.
                if (resCheckout != null)
                    res.dateReturn = resCheckout.DueDate;
            }

            OnBookTake(res);
            if (mode == DBWorkerModes.Take)
            {
                currentOperationCount++;
                if (currentOperationCount == operationCount)
                {
                    OnComplete();
                }
            }
        }


        /// <summary>
        /// Renews the item to the tag's dateRenew. The result, the date and the server message are
        /// written onto the command's tag itself rather than through the store.
        /// </summary>
        private void SetRenew(DbCommand dbCommand)
        {
            bool res = false;
            string message = "";
            try
            {
                res = App.CurrentUser.DbType == DbType.DbMain
                    ? db.Renew(dbCommand.Tag.Id, clientId, dbCommand.Tag.dateRenew, out message)
                    : db2.Renew(dbCommand.Tag.Id, clientId, dbCommand.Tag.dateRenew, out message);
            }
            catch
            {
                res = false;
            }

            dbCommand.Tag.result = res ? OperResults.Ok : OperResults.Error;
            // dateReturn takes the requested date whether or not the renewal succeeded.
            dbCommand.Tag.dateReturn = dbCommand.Tag.dateRenew;
            dbCommand.Tag.Message = message;

            OnBookRenew(dbCommand.Tag);
            if (mode == DBWorkerModes.Renew)
            {
                currentOperationCount++;
                if (currentOperationCount == operationCount)
                {
                    OnComplete();
                }
            }
        }

        /// <summary>
        /// Looks up one item. Outside GetBooks mode it goes on only when store.CheckName accepts
        /// the Loading resource name for this id, and it fills the store without raising an event.
        /// In GetBooks mode every id is looked up, filled onto the tag, reported and counted.
        /// </summary>
        private void GetInfo(DbCommand dbCommand)
        {
            string loadingName = (string)Application.Current.Resources["Loading"];
            if (mode != DBWorkerModes.GetBooks && !store.CheckName(loadingName, dbCommand.Tag.Id)) return;
            DocInfo res = null;
            // Same routing as check-in: the signed-in user's link, otherwise the main link and
            // then db2 when the main link returns null.
            if (!string.IsNullOrEmpty(App.CurrentUser.Id))
            {
                res = App.CurrentUser.DbType == DbType.DbMain ? db.GetDocInfo(dbCommand.Tag.Id) : db2.GetDocInfo(dbCommand.Tag.Id);
            }
            else
            {
                res = db.GetDocInfo(dbCommand.Tag.Id);
                if (res==null&&db2!=null)
                {
                    res = db2.GetDocInfo(dbCommand.Tag.Id);
                }
            }

            if (mode == DBWorkerModes.GetBooks)
            {
                if (res != null)
                {
                    try
                    {
                        // An eight-character due date is read as year (characters 0 to 3), month
                        // (4 to 5) and day (6 to 7). Other text goes through Convert.ToDateTime,
                        // and any exception, including from out-of-range parts, gives the fixed
                        // fallback date.
                        if (res.Duedate.Length == 8)
                        {
                            int year = Convert.ToInt32(res.Duedate.Substring(0, 4));
                            int month = Convert.ToInt32(res.Duedate.Substring(4, 2));
                            int day = Convert.ToInt32(res.Duedate.Substring(6, 2));
                            dbCommand.Tag.dateReturn = new DateTime(year, month, day);
                        }
                        else
                            dbCommand.Tag.dateReturn = Convert.ToDateTime(res.Duedate);
                    }
                    catch
                    {
                        dbCommand.Tag.dateReturn = new DateTime(1990, 1, 1);
                    }

                    dbCommand.Tag.invNumber = res.Inv;
                    dbCommand.Tag.name = res.Title;
                    dbCommand.Tag.place = res.Location;
                    // In this mode only state "03" maps to Available; every other code, including
                    // "04", becomes CheckOut.
                    dbCommand.Tag.state = res.State == "03" ? BookState.Available : BookState.CheckOut;
                    dbCommand.Tag.DocType = res.DocType;
                    dbCommand.Tag.Owner = res.Owner;

                }
                else
                {
                    // With no record found, the tag gets the UnknownBook resource name and state
                    // None, and is still reported and counted.
                    dbCommand.Tag.name = (string)Application.Current.Resources["UnknownBook"];
                    dbCommand.Tag.state = BookState.None;
                }

                OnGetBookInfo(dbCommand.Tag);
                currentOperationCount++;
                if (currentOperationCount == operationCount)
                {
                    // Mode goes back to Default after the last lookup, so later RFID lookups take
                    // the store path.
                    mode = DBWorkerModes.Default;
                    OnComplete();
                }
            }
            else
            {
                // This path raises no event and touches no counter; the result is visible only
                // through the store.
                if (res != null)
                {
                    BookState st = BookState.None;

                    // "03" gives Fond for DM2-type tags and Available otherwise, "04" gives
                    // CheckOut, and any other code leaves None.
                    switch (res.State)
                    {
                        case "03":
                            st = dbCommand.Tag.IsDm2Type ? BookState.Fond : BookState.Available;
                            break;
                        case "04":
                            st = BookState.CheckOut;
                            break;
                    }

                    // A blank or zero-filled date goes to the fallback below.
                    if (res.Duedate.Length==8&&DateTime.TryParseExact(res.Duedate, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out _))
                    {
                        int year = Convert.ToInt32(res.Duedate.Substring(0, 4));
                        int month = Convert.ToInt32(res.Duedate.Substring(4, 2));
                        int day = Convert.ToInt32(res.Duedate.Substring(6, 2));
                        // The store's returned TagInfo replaces the command's tag. NeedUnsetEas
                        // from the record is stored, so SetTake can later skip the EAS change.
                        dbCommand.Tag = store.SetInfo(dbCommand.Tag.Id, res.Title, st, res.Location, res.Inv,
                        res.DocType, res.Owner, new DateTime(year, month, day), dbCommand.Tag.IsBarcode,res.NeedUnsetEas);
                    }
                    else
                    {
                        // Text that is not yyyyMMdd is parsed with DateTime.TryParse under the
                        // current culture; if that fails, the fixed fallback date is used.
                        DateTime dt;
                        if (!DateTime.TryParse(res.Duedate,out dt))
                        {
                            dt=new DateTime(1990,1,1);
                        }
                        dbCommand.Tag = store.SetInfo(dbCommand.Tag.Id, res.Title, st, res.Location, res.Inv, res.DocType,
                        res.Owner, dt, dbCommand.Tag.IsBarcode,res.NeedUnsetEas);
                    }
                   
                }
                else
                {
                    // An item with no record is stored as UnknownBook with no place or inventory
                    // number, the fallback date, not a barcode, and NeedUnsetEas true.
                    dbCommand.Tag = store.SetInfo(dbCommand.Tag.Id, (string)Application.Current.Resources["UnknownBook"],
                        BookState.UnknownBook, "", "", "", "", new DateTime(1990, 1, 1), false, true);
                }
                
            }
        }


        /// <summary>
        /// Fetches the ids charged to clientId. A null or empty list fires Complete at once.
        /// Otherwise the handler queues one GetInfo per id, and the counters are set for GetInfo to
        /// count against.
        /// </summary>
        private void GetUserBooks(DbCommand dbCommand)
        {
            List<string> ids = new List<string>();

            ids = App.CurrentUser.DbType == DbType.DbMain
                ? db.GetClientChargedDocs(clientId)
                : db2.GetClientChargedDocs(clientId);

            if (ids == null || ids.Count == 0)
            {
                OnComplete();
                return;
            }

            // The counters are set after the handler queues its commands. This is enough because
            // those GetInfo commands run on this same thread only after this method returns.
            // Without a handler, nothing is queued and Complete never fires.
            if (dbCommand.handler != null)
            {
                dbCommand.handler.Invoke(ids, DBCommands.GetUserBooks);
                operationCount = ids.Count;
                currentOperationCount = 0;
            }
        }

        /// <summary>
        /// Same flow as GetUserBooks for requested items. If the chosen link returns null, db2 is
        /// tried when it exists.
        /// </summary>
        private void GetUserOrderBooks(DbCommand dbCommand)
        {
            List<string> ids = new List<string>();
            ids = App.CurrentUser.DbType == DbType.DbMain
                ? db.GetRequestedDocs(clientId)
                : db2.GetRequestedDocs(clientId);
            // A null reply from the chosen system is retried on db2, when there is one.
            if (ids==null&&db2!=null)
            {
                ids = db2.GetRequestedDocs(clientId);
            }

            if (ids == null || ids.Count == 0)
            {
                OnComplete();
                return;
            }

            if (dbCommand.handler != null)
            {
                dbCommand.handler.Invoke(ids, DBCommands.GetOrderedBooks);
                operationCount = ids.Count;
                currentOperationCount = 0;
            }
        }

        /// <summary>
        /// Same flow for recommended items, with the same null fallback to db2.
        /// </summary>
        private void GetUserRecBooks(DbCommand dbCommand)
        {
            List<string> ids = new List<string>();
            ids = App.CurrentUser.DbType == DbType.DbMain
                ? db.GetRecomendedDocs(clientId)
                : db2.GetRecomendedDocs(clientId);
            if (ids==null&&db2!=null)
            {
                ids = db2.GetRecomendedDocs(clientId);
            }

            if (ids == null || ids.Count == 0)
            {
                OnComplete();
                return;
            }

            if (dbCommand.handler != null)
            {
                dbCommand.handler.Invoke(ids, DBCommands.GetRecBooks);
                operationCount = ids.Count;
                currentOperationCount = 0;
            }
        }

        /// <summary>
        /// Thread body. Connects once, then handles each queued command in arrival order until the
        /// queue enumeration ends. Commands with no case here are skipped, and no handler
        /// reconnects.
        /// </summary>
        private void DBWorks()
        {
            OnStatusChanged(Reconnect());

            foreach (DbCommand dbCommand in DbCommands)
            {
                switch (dbCommand.Cmd)
                {
                    case DBCommands.SetReturn:
                        SetReturn(dbCommand);
                        break;
                    case DBCommands.SetTake:
                        SetTake(dbCommand);
                        break;
                    case DBCommands.GetInfo:
                        GetInfo(dbCommand);
                        break;
                    case DBCommands.GetUserBooks:
                        GetUserBooks(dbCommand);
                        break;
                    case DBCommands.GetOrderedBooks:
                        GetUserOrderBooks(dbCommand);
                        break;
                    case DBCommands.GetRecBooks:
                        GetUserRecBooks(dbCommand);
                        break;
                    case DBCommands.SetRenew:
                        SetRenew(dbCommand);
                        break;

                }
            }
        }


        /// <summary>
        /// Disconnects the main link and the second one when there is one, then aborts the thread.
        /// Exceptions from Abort are ignored.
        /// </summary>
        public void Stop()
        {
            // Leaves IsError set, so a later Reconnect would connect again.
            InvalidateDB();
            if (db2 != null)
                InvalidateDB(DbType.DbSecond);
            try
            {
                dbThread.Abort();
            }
            catch
            {
            }

          
        }

        /// <summary>
        /// Must run before the SetReturn commands are pushed. With zero tags no command arrives, so
        /// the counter never matches and Complete does not fire.
        /// </summary>
        public void SetReturnMode(int tagsCount)
        {
            operationCount = tagsCount;
            currentOperationCount = 0;
            mode = DBWorkerModes.Return;
        }

        /// <summary>
        /// Also sets the clientId that SetTake checks items out to.
        /// </summary>
        public void SetTakeMode(int tagsCount, string clientId)
        {
            operationCount = tagsCount;
            currentOperationCount = 0;
            this.mode = DBWorkerModes.Take;
            this.clientId = clientId;
        }
        public void SetRenewMode(int tagsCount, string clientId)
        {
            operationCount = tagsCount;
            currentOperationCount = 0;
            this.mode = DBWorkerModes.Renew;
            this.clientId = clientId;
        }


        /// <summary>
        /// Sets the mode and clientId, then queues the list command; that list handler sets the
        /// counters once the ids are known.
        /// </summary>
        public void StartGettingBooks(UserBooksHandler handler, string clientId, DBCommands command)
        {
            mode = DBWorkerModes.GetBooks;
            this.clientId = clientId;
            DbCommands.Push(new DbCommand
            {
                Cmd = command,
                handler = handler
            });
        }
    }
}
