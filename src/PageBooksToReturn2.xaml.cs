/*
 * Shows the result of returning the books handed over by PageBooksToReturn, using the worker that
 * page passed on. In offline mode it shows the list from the previous page, sets each book's EAS
 * bit directly on the reader, and records successes in MainWindow.OfflineReturnedBooks. Otherwise
 * it subscribes to the worker's DbWorker events and starts the return, adding a row for each
 * ReturnedBook event. On Complete it enables the buttons, turns the light red if any book failed,
 * and saves a statistic for each successful book. Unloaded stops, clears and disposes the worker,
 * which this page now owns.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RfidStation.Utils.Enums;
using RfidStation.Utils.Rfid;

namespace RfidStation
{
    /// <summary>
    /// Логика взаимодействия для PageBooksToReturn2.xaml
    /// </summary>
    public partial class PageBooksToReturn2 : UserControl
    {
        private MainWorker worker;
        private MainWindow parent;
        /// <summary>
        /// Passed straight to StartReturn; the previous page sets it when a fine was shown but not
        /// every book was overdue.
        /// </summary>
        private bool isIgnoreOverdueBooks;
        public PageBooksToReturn2(MainWindow owner, MainWorker worker, bool isIgnoreOverdueBooks = false, BindingList<Book> books = null)
        {
            InitializeComponent();
            parent = owner;
            this.worker = worker;
            this.isIgnoreOverdueBooks = isIgnoreOverdueBooks;
            if (books != null)
            {
                // In offline mode this is the same BindingList instance the previous page used, so
                // the rows shown are those very Book objects.
                this.books = books;
            }
            grdBooks.ItemsSource = this.books;
        }


        private BindingList<Book> books = new BindingList<Book>();

        private void PageBooksToReturn2_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                worker.Stop();
                worker.DbWorker.ReturnedBook -= DbWorker_ReturnedBook;
                worker.DbWorker.Complete -= DbWorker_Complete;
                // These steps run in order inside one try, so if one throws, the later ones,
                // including Dispose, are skipped.
                worker.Tagstore.Clear();
                worker.Dispose();

                worker = null;
                books = null;
            }
            catch { }

            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled until the return finishes, either in DbWorker_Complete or
            // at the end of the offline loop.
            btnOk.IsEnabled = false;
            btnReceipt.IsEnabled = false;
            // Without a receipt choice the receipt button is hidden, and OK is centred across
            // columns 1 to 3 at a third of the screen width.
            if (Params.PrinterMode != PrinterCheck.PrinterMode.UserChoise)
            {
                btnReceipt.Visibility = Visibility.Collapsed;
                Grid.SetColumn(btnOk, 1);
                Grid.SetColumnSpan(btnOk, 3);
                btnOk.HorizontalAlignment = HorizontalAlignment.Center;
                btnOk.Width = SystemParameters.PrimaryScreenWidth / 3;


            }
            // Handlers are attached before StartReturn so no ReturnedBook or Complete event is
            // missed.
            worker.DbWorker.ReturnedBook += DbWorker_ReturnedBook;
            worker.DbWorker.Complete += DbWorker_Complete;
            if (MainWindow.NotAbisConnect && Params.WorkIfNotAbisConnection)
            {
                foreach (var book in books)
                {
                    // The result is Ok when EAS is ignored or SetEas succeeds on the tag's serial;
                    // with IsEasIgnore set, SetEas is never called.
                    book.OperationResult = !(Params.IsEasIgnore || App.Reader.SetEas(book.Uid)) ? OperResults.Error : OperResults.Ok;
                    // Each id is added once, and failed books are not recorded.
                    if (!MainWindow.OfflineReturnedBooks.Contains(book.BookId) && book.OperationResult == OperResults.Ok)
                    {
                        MainWindow.OfflineReturnedBooks.Add(book.BookId);
                    }
                }
                // No return run is started offline, so no Complete event will arrive to enable the
                // buttons; they are enabled here instead.
                btnOk.IsEnabled = true;
                btnReceipt.IsEnabled = true;
            }
            else
            {
                worker.StartReturn(isIgnoreOverdueBooks);
            }
        }

        /// <summary>
        ///     Обработчик окончания процесса возвращения книг
        /// </summary>
        private void DbWorker_Complete()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    btnOk.IsEnabled = true;
                    btnReceipt.IsEnabled = true;
                    if (books == null)
                    {
                        return;
                    }
                    // A single failed book is enough to switch the light to red.
                    if (books.Any(b => b.OperationResult == OperResults.Error))
                    {
                        parent.SetColor(LightColors.Red);
                    }
                    foreach (var book in books)
                    {
                        if (book.OperationResult == OperResults.Ok)
                        {
                            MainWindow.TelriRiaDb.SaveStat(StatEvents.BookReturn, book.BookId, 0);
                        }
                    }
                }
                catch { }
            }));
        }

        /// <summary>
        ///     Обработчик возвращения очередной книги
        /// </summary>
        private void DbWorker_ReturnedBook(TagInfo el)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Rows appear in the order the worker reports them. After Unloaded, books is
                    // null and late events are dropped.
                    books?.Add(new Book
                    {
                        BookId = el.Id,
                        BookName = el.Name,
                        Status = el.State,
                        OperationResult = el.Result,
                        InvNumber = el.InvNumber,
                        PlaceKeeping = el.Place,
                        BookType = el.DocType
                    });
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        ///     Обработчик нажатия кнопки OK
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            parent.UpdateUserSession();
            parent.SetColor(LightColors.Blue);
            if (Params.PrinterMode == PrinterCheck.PrinterMode.Yes)
            {
                // In automatic printing mode the receipt is printed before going back to the main
                // page.
                BtnReceipt_Click(this, null);
            }
            parent.frame.Content = MainWindow.MainPage;
        }

        /// <summary>
        ///     Обработчик нажатия кнопки выдачи справки
        /// </summary>
        private void BtnReceipt_Click(object sender, RoutedEventArgs e)
        {
            parent.UpdateUserSession();
            // The receipt is built from the current rows with an empty user name and id.
            new PrintOperPage(books, "", "", parent, true);
        }
    }

}
