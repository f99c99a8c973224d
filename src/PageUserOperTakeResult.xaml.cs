/*
 * Shows the result of checking out books to the current user and records it. Loaded attaches to
 * the worker's DbWorker TakeBook and Complete events and calls StartTake with the user's id. Each
 * TakeBook event adds a row. Complete enables the buttons, logs a statistic for each taken book
 * and one station log entry listing all taken ids, and turns the light red on any error. The OK
 * button queues an e-mail, saves ratings, may print a receipt and opens the user cabinet, and the
 * page disposes the worker it was given on Unloaded.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RfidStation.Utils.Enums;
using RfidStation.Utils.Rfid;
using BriviRix;
using RfidStation.Utils.Mail;

namespace RfidStation
{
    /// <summary>
    /// Логика взаимодействия для PageUserOperTakeResult.xaml
    /// </summary>
    public partial class PageUserOperTakeResult : UserControl
    {
        private MainWindow parent;
        private MainWorker worker;
        public PageUserOperTakeResult(MainWindow owner, MainWorker worker)
        {
            InitializeComponent();
            parent = owner;
            this.worker = worker;
            grdBooks.ItemsSource = books;

            // The constructor hides the share, rating and receipt controls according to Params,
            // then rearranges the buttons that remain.
            if (!Params.AllowShare)
            {
                btnShare.Visibility = Visibility.Collapsed;
            }

            if (!Params.AllowRating)
            {
                colRate.Visibility = Visibility.Collapsed;
            }

            if (Params.PrinterMode != PrinterCheck.PrinterMode.UserChoise)
            {
                btnReceipt.Visibility = Visibility.Collapsed;
            }

            // colCount counts the optional buttons shown. With none, OK moves to column 2; with
            // only share, share moves to column 1; with both, the XAML layout is kept. Example:
            // PrinterMode Yes and AllowShare true give colCount 1, so share goes to column 1.
            int colCount = 0;
            if (Params.PrinterMode == PrinterCheck.PrinterMode.UserChoise) ++colCount;
            if (Params.AllowShare) ++colCount;

            switch (colCount)
            {
                case 0: Grid.SetColumn(btnOk, 2); break;
                case 1: if (Params.AllowShare) Grid.SetColumn(btnShare, 1); break;
            }

        }

        private BindingList<Book> books = new BindingList<Book>();

        private void PageUserOperTakeResult_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // These steps run in order inside one try, so if one throws, the rest, including
                // Dispose and the forced collection, are skipped.
                worker.Stop();
                worker.DbWorker.TakeBook -= DbWorker_TakeBook;
                worker.DbWorker.Complete -= DbWorker_Complete;

                worker.Dispose();
                worker = null;
                books = null;

                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            }
            catch { }

        }
        private void BtnOk_Click(object sender, EventArgs e)
        {
            parent.UpdateUserSession();
            parent.SetColor(LightColors.Green);

#region Формирование и передача уведомлений если нужно
            // A mail is queued only when mailing is on, the user has an address and at least one
            // book was taken, and the body lists only those books. If MailHolder is null, nothing
            // is queued.
            if (GlobalConfig.IsSendMails && !string.IsNullOrEmpty(App.CurrentUser.EMail))
            {
                if (books.Any(b => b.OperationResult == OperResults.Ok))
                {
                    string body = Mail.CreateBody(GlobalConfig.EmailTemplate,
                        books.Where(b => b.OperationResult == OperResults.Ok).ToList(), App.CurrentUser , "Выдача");
                    parent.MailHolder?.Add(new Mail(GlobalConfig.MailSubject, body, App.CurrentUser.EMail, "Выдача", App.CurrentUser.UserName));
                }
            }
#endregion

            // Оценка и прочитанный объем каждой выданной книги сохраняются для читателя
            if (Params.AllowRating)
            {
                foreach (var book in books.Where(b => b.OperationResult == OperResults.Ok))
                {
                    MainWindow.TelriRiaDb.SaveRating(book.BookId, App.CurrentUser.Id, book.AvgRating, book.ReadedVolume);
                }
            }

            // In automatic printing mode the receipt is printed before moving on to the user
            // cabinet.
            if (Params.PrinterMode == PrinterCheck.PrinterMode.Yes)
            {
                BtnReceipt_Click(this, null);
            }
            var pageUserCabinet = new PageUserCabinet(parent);
            parent.frame.Content = pageUserCabinet;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            worker.DbWorker.TakeBook += DbWorker_TakeBook;
            worker.DbWorker.Complete += DbWorker_Complete;
            lblShowUserName.Content = App.CurrentUser.UserName;
            // The buttons stay disabled until DbWorker_Complete, and share is enabled there only
            // if a book was taken.
            btnOk.IsEnabled = false;
            btnReceipt.IsEnabled = false;
            btnShare.IsEnabled = false;
            // Handlers are attached first so no TakeBook or Complete event from this run is
            // missed.
            worker.StartTake(App.CurrentUser.Id);
        }


        /// <summary>
        ///     Обработчик окончания процесса выдачи книг
        /// </summary>
        private void DbWorker_Complete()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    btnOk.IsEnabled = true;
                    btnReceipt.IsEnabled = true;
                    string massBook = string.Empty;
                    if (books.Any(x => x.OperationResult == OperResults.Ok))
                    {
                        // A SqlId of 0 means it has not been fetched yet; it is looked up only
                        // when the SaveStat calls below will need it.
                        if (App.CurrentUser.SqlId == 0)
                        {
                            App.CurrentUser.SqlId = MainWindow.TelriRiaDb.GetUserId(App.CurrentUser.Id);
                        }
                    }

                    foreach (var book in books)
                    {
                        if (book.OperationResult == OperResults.Ok)
                        {
                            massBook += book.BookId + ";";
                            string logData;
                            if (string.IsNullOrEmpty(book.BookType))
                            {
                                logData = book.BookId;
                            }
                            else
                            {
                                // Example: id 123 with type X is logged as 123!~!X, and without a
                                // type it is logged as just 123.
                                logData = book.BookId + "!~!" + book.BookType;
                            }
                            MainWindow.TelriRiaDb.SaveStat(StatEvents.BookOut, logData , App.CurrentUser.SqlId);
                        }
                    }
                    if (books.Any(b => b.OperationResult == OperResults.Error))
                    {
                        parent.SetColor(LightColors.Red);
                    }
                    if (!string.IsNullOrEmpty(massBook))
                    {
                        // Example: A;B; becomes A;B before it is logged.
                        massBook = massBook.Remove(massBook.Length - 1);   // убираем последнюю точку с запятой
                        MainWindow.TelriRiaDb.SaveStationLog(BookOperations.Operations.Take, App.CurrentUser.Id, massBook);
                    }
                    this.btnShare.IsEnabled = !String.IsNullOrEmpty(massBook);
                    App.PlaySound("PressOk");
                }
                catch { }
            }));
        }

        /// <summary>
        ///     Обработчик выдачи очередной книги
        /// </summary>
        private void DbWorker_TakeBook(TagInfo el)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The list is null after Unloaded, so events that arrive late are dropped.
                    if (books == null)
                    {
                        return;
                    }
                    books.Add(new Book
                    {
                        BookId = el.Id,
                        BookName = el.Name,
                        Status = el.State,
                        OperationResult = el.Result,
                        InvNumber = el.InvNumber,
                        PlaceKeeping = el.Place,
                        DateReturn = el.DateReturn,
                        BookType = el.DocType
                    });

                }
                catch { }
            }));
        }

        private void BtnReceipt_Click(object sender, RoutedEventArgs e)
        {
            parent.UpdateUserSession();
            new PrintOperPage(books, App.CurrentUser.UserName, App.CurrentUser.Id, parent, false);
        }

        private void BtnShare_Click(object sender, RoutedEventArgs e)
        {
            // The card-expiry timer is stopped, then ShowDialog blocks here until the share window
            // closes; the timer is not restarted in this method.
            parent.TmrCardExpired.Stop();
            var wnd = new WndShare(parent, books);
            wnd.ShowDialog();
        }
    }
}
