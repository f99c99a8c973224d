/*
 * Wires one TagStore, one DBWorker and, unless in DB-only mode, one RfidWorker that share the
 * store, and turns station actions into queued DbCommands. Return, take and renew first set the
 * DBWorker's mode and expected count, then push one command per tag. List loads pass UserBooks to
 * the DBWorker, so each listed id comes back as a GetInfo command. Both workers are started in the
 * constructor.
 */
using RfidStation.Utils.AsyncData;
using RfidStation.Utils.Enums;
using System.Collections.Generic;

namespace RfidStation.Utils.Rfid
{
    public class MainWorker
    {
        public RfidWorker RfidWorker;
        public DBWorker DbWorker;
        public TagStore Tagstore;

        /// <summary>
        /// In DB-only mode no RfidWorker exists and DBWorker.Rfidworker stays null, so only barcode
        /// tags or IsEasIgnore avoid reader calls during returns and takes.
        /// </summary>
        public MainWorker(int countTryReadDm, bool isDbMode = false)
        {
            Tagstore = new TagStore();
            DbWorker = new DBWorker(Tagstore);
            if (!isDbMode)
            {
                RfidWorker = new RfidWorker(countTryReadDm, Tagstore) {dbworker = DbWorker};
                DbWorker.Rfidworker = RfidWorker;
                RfidWorker.Start();
            }

            DbWorker.Start();
        }
        /// <summary>
        /// Only drops references; call Stop first to close the links and end polling.
        /// </summary>
        public void Dispose()
        {
            DbWorker = null;
            RfidWorker = null;
            Tagstore = null;
        }
        ~MainWorker()
        {
            
        }

        public void Stop()
        {
            DbWorker?.Stop();
            RfidWorker?.Stop();
            Tagstore?.Clear();
        }


        /// <summary>
        /// Stops RFID polling first, so no new reads change the store while returns are queued.
        /// </summary>
        public void StartReturn(bool isIgnoreOverdueBooks = false, List<string> ids = null)
        {
            RfidWorker?.Stop();

            TagInfo[] tags;
            if (ids == null)
                tags = Tagstore?.GetTagsToReturn();
            else
            {
                // Given ids are treated as checked-out barcode items, with each id used as both sn
                // and dm.
                List<TagInfo> idTags = new List<TagInfo>();
                foreach (string id in ids)
                    idTags.Add(new TagInfo { sn = id, dm = id, state = BookState.CheckOut, IsBarcode = true });
                tags = idTags.ToArray();
            }
            DbWorker?.SetReturnMode(tags.Length);

            foreach (TagInfo tag1 in tags)
            {
                TagInfo tag = tag1;
                // Ignoring overdue books sets AllowReturnOverdueBooks to false, which makes
                // SetReturn check the due date and refuse overdue items.
                tag.AllowReturnOverdueBooks = !isIgnoreOverdueBooks;
                DbWorker?.DbCommands.Push(new DbCommand { Cmd = DBCommands.SetReturn, Tag = tag });
            }
        }

        public void StartTake(string clientId)
        {
            RfidWorker?.Stop();
            TagInfo[] tags = Tagstore?.GetTagsToTake();
            DbWorker?.SetTakeMode(tags.Length, clientId);
            foreach (TagInfo tag in tags)
                DbWorker?.DbCommands.Push(new DbCommand {Cmd = DBCommands.SetTake, Tag = tag});
        }

        /// <summary>
        /// Runs on the DB thread as the list handler, so these GetInfo commands queue behind the
        /// list command being handled.
        /// </summary>
        private void UserBooks(IEnumerable<string> ids, DBCommands cmd)
        {
            foreach (string id in ids)
            {
                TagInfo tag = new TagInfo(id, id, true);
                DbWorker?.DbCommands.Push(new DbCommand {Cmd = DBCommands.GetInfo, Tag = tag});
            }
        }

        public void StartLoadUserBooks(string clientId)
            => DbWorker?.StartGettingBooks(UserBooks, clientId, DBCommands.GetUserBooks);

        public void StartLoadOrderBooks(string clientId)
            => DbWorker?.StartGettingBooks(UserBooks, clientId, DBCommands.GetOrderedBooks);

        public void StartLoadRecBooks(string clientId)
            => DbWorker?.StartGettingBooks(UserBooks, clientId, DBCommands.GetRecBooks);


        /// <summary>
        /// Unlike return and take, this does not stop RFID polling.
        /// </summary>
        public void StartRenewBooks(List<TagInfo> ids, string clientId)
        {
            DbWorker?.SetRenewMode(ids.Count, clientId);
            foreach (var tag in ids)
                DbWorker?.DbCommands.Push(new DbCommand { Cmd = DBCommands.SetRenew, Tag = tag });
        }
    }
}
