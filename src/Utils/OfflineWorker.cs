/*
 * Retries offline book returns against the library database. Start seeds a per-book attempt
 * counter, and the one-minute timer resubmits books with fewer than three attempts through a
 * private MainWorker. The worker's success events clear each book from the shared offline lists in
 * MainWindow, record a statistic and drop it from the counter. Books that reach three attempts
 * stay in the dictionary but are no longer resubmitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using RfidStation.Utils.Enums;
using RfidStation.Utils.Rfid;

namespace RfidStation.Utils
{
    public class OfflineWorker
    {
        private MainWorker _worker;
        /// <summary>
        /// Maps a book id to the number of return attempts made so far; an entry is removed only
        /// when a return or take succeeds for that id.
        /// </summary>
        readonly Dictionary<string, int> _booksToReturn = new Dictionary<string, int>();

        private readonly DispatcherTimer tmrTryReturn = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMinutes(1)
        };

        public OfflineWorker()
        {
            _worker = new MainWorker(10,true);
            _worker.DbWorker.ReturnedBook += DbWorker_ReturnedBook;
            _worker.DbWorker.TakeBook += DbWorker_TakeBook;
            tmrTryReturn.Tick += TmrTryReturn_Tick;
        }

        private void TmrTryReturn_Tick(object sender, EventArgs e)
        {
            // Snapshots the ids into a list so their counters can be incremented below without
            // changing the dictionary while it is enumerated. A book at count 2 is retried once
            // more, reaches 3 and is skipped from then on.
            var retry = _booksToReturn.Where(b => b.Value < 3).Select(b => b.Key).ToList();
            foreach (var s in retry)
            {
                bool notFirstRead;
                // Each retried book is entered into the tag store again before StartReturn runs
                // for the whole batch.
                _worker.Tagstore.SetSnDM(s, null, true, out notFirstRead);
                ++_booksToReturn[s];
            }

            if (retry.Count > 0)
            {
                _worker.StartReturn(false, retry);
            }
        }

        public void Start(List<string> returnedBooks, Dictionary<string, List<string>> takes)
        {
            foreach (var s in returnedBooks)
            {
                _booksToReturn[s] = 0;
            }
            // Runs one retry pass at once, so the first attempt does not wait a full minute for
            // the timer.
            TmrTryReturn_Tick(this,null);
            tmrTryReturn.Start();
        }

        public void Stop()
        {
            tmrTryReturn.Stop();
        }

        private void DbWorker_Complete()
        {

        }

        private void DbWorker_ReturnedBook(TagInfo el)
        {
            if (el.Result == OperResults.Ok)
            {
                // The offline list is keyed by SN here, while the attempt counter is keyed by Id.
                MainWindow.OfflineReturnedBooks.Remove(el.SN);
                MainWindow.TelriRiaDb.SaveStat(StatEvents.BookReturn, el.Id, 0);
                _booksToReturn?.Remove(el.Id);
            }
        }

        private void DbWorker_TakeBook(TagInfo el)
        {
            if (el.Result == OperResults.Ok)
            {
                MainWindow.OfflineTakes[el.Owner].Remove(el.Id);
                MainWindow.TelriRiaDb.SaveStat(StatEvents.BookOut, el.Id + ":" + el.Owner, 0);
                _booksToReturn?.Remove(el.Id);
            }
        }
    }
}
