/*
 * Builds the shelf components around one shared tag store, event holder and database sender, links
 * the RFID and database workers to each other, then starts both workers and the event holder's
 * save thread.
 */
using SmartShelf.Core.Shelf.Db;
using SmartShelf.Core.Shelf.Rfid;
using SmartShelf.Core.Shelf.Sql;

namespace SmartShelf.Core.Shelf
{
    public class SmartShelfWorker
    {
        public ShelfRfidWorker RfidWorker;
        public ShelfDbWorker DbWorker;
        public ShelfTagStore Tagstore;
        public ShelfEventHolder EventHolder;
        private DataToDbSender dataToDbSender;

        public SmartShelfWorker(string readerIP, int readerPort, int countTryReadDm, int[] ants, string conStr, string serial)
        { 
            dataToDbSender = new DataToDbSender(serial, conStr);
            Tagstore = new ShelfTagStore(ants);
            EventHolder = new ShelfEventHolder(conStr, serial);

            RfidWorker = new ShelfRfidWorker(readerIP, readerPort, countTryReadDm, Tagstore, EventHolder, ants, dataToDbSender);
            DbWorker = new ShelfDbWorker(Tagstore, EventHolder, dataToDbSender);

            RfidWorker.dbworker = DbWorker;
            DbWorker.Rfidworker = RfidWorker;

            RfidWorker.Start();
            DbWorker.Start();
            EventHolder.StartSaveThread();
        }

    }
}
