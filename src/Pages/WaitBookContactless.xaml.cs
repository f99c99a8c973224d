/*
 * Runs the contactless return loop: every 2 seconds, if the worker's tag store has tags to return,
 * a return starts; the worker's events fill the grid through the dispatcher, and on completion
 * statistics and the light are updated and the worker is replaced. Another timer watches the
 * scan-code buffer or the card reader for a configured access card, which opens the mode dialog.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using RfidStation.Utils.Enums;
using RfidStation.Utils.Rfid;

namespace RfidStation.Pages
{
    /// <summary>
    /// Страница бесконтактного режима: книги, положенные на считыватель, возвращаются без нажатий,
    /// результат показывается списком. Карта доступа (RFID или штрихкод) открывает выбор режима.
    /// </summary>
    public partial class WaitBookContactless
    {
        private readonly MainWindow parent;

        private MainWorker worker;

        private readonly BindingList<Book> books = new BindingList<Book>();

        /// <summary>
        /// Проверка, лежат ли на считывателе книги для возврата
        /// </summary>
        private readonly DispatcherTimer tmrReturn = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        private readonly DispatcherTimer tmrReadScanCode = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        private readonly DispatcherTimer tmrAccessCard = new DispatcherTimer();

        /// <summary>
        /// Set when a cycle starts and cleared only in DbWorker_Complete, so no second return
        /// starts while one runs.
        /// </summary>
        private bool isReturning;

        public WaitBookContactless(MainWindow owner)
        {
            InitializeComponent();
            parent = owner;
            grdBooks.ItemsSource = books;
            tmrReturn.Tick += TmrReturn_Tick;
            tmrReadScanCode.Tick += TmrReadScanCode_Tick;
            tmrAccessCard.Interval = TimeSpan.FromMilliseconds(Params.ReadInterval);
            tmrAccessCard.Tick += TmrAccessCard_Tick;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The worker comes first because the return tick does nothing while it is null.
            StartWorker();
            StartTimers();
            App.PlaySound("PutBooksOnShelf");
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Timers stop first so no tick reaches a worker being disposed.
            StopTimers();
            StopWorker();
        }

        private void StartTimers()
        {
            tmrReturn.Start();
            // With a scan-code reader the code is taken from the main window's ReadedLabel buffer;
            // otherwise the card reader is polled, and only when access cards are configured.
            if (Params.CardReaderName.ToLower() == "scancode")
            {
                tmrReadScanCode.Start();
            }
            else if (Params.AccessCards.Length > 0)
            {
                tmrAccessCard.Start();
            }
        }

        private void StopTimers()
        {
            tmrReturn.Stop();
            tmrReadScanCode.Stop();
            tmrAccessCard.Stop();
        }

        /// <summary>
        /// Новый обработчик на каждый цикл: после возврата опрос считывателя начинается заново
        /// </summary>
        private void StartWorker()
        {
            worker = new MainWorker(10, false);
            worker.DbWorker.ReturnedBook += DbWorker_ReturnedBook;
            worker.DbWorker.Complete += DbWorker_Complete;
        }

        private void StopWorker()
        {
            if (worker == null)
            {
                return;
            }

            try
            {
                worker.Stop();
                // Handlers are detached before Dispose; errors are ignored and the field is
                // cleared anyway, so the return tick skips until a new worker exists.
                worker.DbWorker.ReturnedBook -= DbWorker_ReturnedBook;
                worker.DbWorker.Complete -= DbWorker_Complete;
                worker.Dispose();
            }
            catch
            {
            }

            worker = null;
        }

        private void TmrReturn_Tick(object sender, EventArgs e)
        {
            if (isReturning || worker == null || worker.Tagstore.GetTagsToReturn().Length == 0)
            {
                return;
            }

            isReturning = true;
            books.Clear();
            worker.StartReturn();
        }

        private void DbWorker_ReturnedBook(TagInfo el)
        {
            // BeginInvoke makes the change to the bound list on the page's dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                books.Add(new Book
                {
                    BookId = el.Id,
                    BookName = el.Name,
                    OperationResult = el.Result,
                    InvNumber = el.InvNumber
                });
            }));
        }

        private void DbWorker_Complete()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only books with Ok are counted in statistics; any Error among them turns the
                // light red, otherwise blue.
                foreach (var book in books.Where(b => b.OperationResult == OperResults.Ok))
                {
                    MainWindow.TelriRiaDb.SaveStat(StatEvents.BookReturn, book.BookId, 0);
                }

                parent.SetColor(books.Any(b => b.OperationResult == OperResults.Error) ? LightColors.Red : LightColors.Blue);

                // Книги остаются на считывателе: новый цикл прочтет их уже возвращенными
                StopWorker();
                // No new worker is made if the page was unloaded meanwhile.
                if (IsLoaded)
                {
                    StartWorker();
                }

                isReturning = false;
            }));
        }

        private void TmrReadScanCode_Tick(object sender, EventArgs e)
        {
            // Как на странице ожидания карты: код читается, когда 500 мс не было нажатий
            if ((DateTime.Now - parent.LastReadKey).TotalMilliseconds < 500 || string.IsNullOrEmpty(parent.ReadedLabel))
            {
                return;
            }

            // Whitespace and line breaks are removed, e.g. " 12 34\r\n" becomes "1234"; the buffer
            // is cleared even for a code that is no access card, so each code is checked once.
            var code = parent.ReadedLabel.Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("\t", "");
            parent.ReadedLabel = "";
            if (Params.AccessCards.Contains(code))
            {
                ShowSelectionModeWindow();
            }
        }

        private void TmrAccessCard_Tick(object sender, EventArgs e)
        {
            try
            {
                var tags = App.CardReader.GetSnDms();
                // A tag matches by PrimaryId when its value is present, otherwise by its key;
                // reader errors are ignored until the next tick.
                if (tags.Any(t => Params.AccessCards.Contains(t.Value?.PrimaryId ?? t.Key)))
                {
                    ShowSelectionModeWindow();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Выбор режима работы; при отмене или том же режиме опрос продолжается
        /// </summary>
        private void ShowSelectionModeWindow()
        {
            // Every timer, the return timer too, stops while the modal dialog is open; they
            // restart only when the dialog is cancelled or keeps the same mode.
            StopTimers();
            var selectModeWindow = new ChangeModeWindow();
            if (selectModeWindow.ShowDialog() == true && selectModeWindow.SelectedMode != Params.WorkMode)
            {
                App.ChangeWorkMode(selectModeWindow.SelectedMode);
                return;
            }

            StartTimers();
        }
    }
}
