/*
 * Shows the outcome of renewing the loans a reader picked on the previous page and lets them
 * finish or print a receipt. Page_Loaded turns the incoming books into renewal requests with new
 * dates and passes them to the shared MainWorker. Each RenewBook event adds one result row to the
 * bound grid. Complete then enables the buttons, records statistics and shows a message. The
 * worker arrives from PageUserFormular still subscribed and running, and this page's Unloaded
 * handler is what stops and disposes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RfidStation.AdditionalWindows;
using RfidStation.Utils.Enums;
using RfidStation.Utils.Mail;
using RfidStation.Utils.Rfid;
using Message = RfidStation.AdditionalWindows.Message;

namespace RfidStation
{
    public partial class PageRenewResult : UserControl
    {
        private MainWindow parent;
        private MainWorker _worker;
        
        public PageRenewResult(MainWindow owner, List<Book> books, MainWorker worker)
        {
            InitializeComponent();
            parent = owner;
            renewBooks = books;
            _worker = worker;
            // Field initializers run before the constructor body, so renewedBooks already exists
            // here; rows added to it later reach the grid through BindingList change
            // notifications.
            grdBooks.ItemsSource = renewedBooks;

            // Both handlers stay attached until PageRenewResult_OnUnloaded removes them from the
            // same DbWorker instance.
            _worker.DbWorker.Complete += DbWorker_Complete;
            _worker.DbWorker.RenewBook += DbWorker_RenewBook;
            
            // In any mode but UserChoise the receipt button is hidden. BtnOk_Click prints on its
            // own when the mode is Yes, and does not print when it is No. The OK button then spans
            // the middle three columns at one third of the primary screen width.
            if (Params.PrinterMode != PrinterCheck.PrinterMode.UserChoise)
            {
                btnReceipt.Visibility = Visibility.Hidden;
                Grid.SetColumn(btnOk, 1);
                Grid.SetColumnSpan(btnOk, 3);
                btnOk.HorizontalAlignment = HorizontalAlignment.Center;
                btnOk.Width = SystemParameters.PrimaryScreenWidth / 3;
            }

        }

        private void DbWorker_RenewBook(TagInfo el)
        {
            // Dispatcher.BeginInvoke queues the work onto the page's UI thread, so the bound
            // BindingList is changed there whichever thread raises the event.
            this.Dispatcher.BeginInvoke((Action) delegate
            {
                try
                {
                    renewedBooks.Add(new Book()
                    {
                        BookId = el.Id,
                        BookName = el.Name,
                        Status = el.State,
                        OperationResult = el.Result,
                        InvNumber = el.InvNumber,
                        PlaceKeeping = el.Place,
                        DateReturn = el.DateReturn,
                        BookType = el.DocType,
                        DisplayMessage = el.Message
                    });
                }
                catch {}

            });
        }

        /// <summary>
        /// Runs once the worker reports that the whole batch is done, so the buttons stay disabled
        /// (see Page_Loaded) until every result row can have arrived.
        /// </summary>
        private void DbWorker_Complete()
        {
            this.Dispatcher.BeginInvoke((Action)delegate
            {
                try
                {
                    btnReceipt.IsEnabled = true;
                    btnOk.IsEnabled = true;
                    // A single failed book turns the light red; BtnOk_Click sets it back to green.
                    if (renewedBooks.Any(x => x.OperationResult == OperResults.Error))
                    {
                        parent.SetColor(LightColors.Red);
                    }

                    foreach (var b in renewedBooks)
                    {
                        if (b.OperationResult == OperResults.Ok) MainWindow.TelriRiaDb.SaveStat(StatEvents.BookRenew, b.BookId, App.CurrentUser.SqlId);
                    }

                    // Only the first non-blank message from a successful renewal is shown. For
                    // example, if three books are renewed and the second and third carry messages,
                    // only the second's text appears.
                    var message = renewedBooks.Where(x => x.OperationResult == OperResults.Ok && !String.IsNullOrWhiteSpace(x.DisplayMessage)).Select(x => x.DisplayMessage).FirstOrDefault();
                    if (!String.IsNullOrWhiteSpace(message))
                    {
                        new Message(message).ShowDialog();
                    }
                }
                catch {}

            });
        }


        
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            parent.UpdateUserSession();
            parent.SetColor(LightColors.Green);
            // The mail lists only the books whose renewal succeeded. No mail is queued when none
            // succeeded, when mailing is off, or when the user has no address.
            if (GlobalConfig.IsSendMails && !String.IsNullOrEmpty(App.CurrentUser.EMail))
            {
                if (renewedBooks.Any(b => b.OperationResult == OperResults.Ok)) 
                {
                    var body = Mail.CreateBody(GlobalConfig.EmailTemplate,
                        renewedBooks.Where(b => b.OperationResult == OperResults.Ok).ToList(),
                        App.CurrentUser, "Продление");
                    parent.MailHolder?.Add(new Mail(GlobalConfig.MailSubject, body, App.CurrentUser.EMail, "Продление", App.CurrentUser.UserName));
                }
            }

            // In Yes mode the receipt button is hidden, so the receipt is printed automatically
            // before the page navigates back to the cabinet.
            if (Params.PrinterMode == PrinterCheck.PrinterMode.Yes)
            {
                BtnReceipt_Click(this, null);
            }
            var userCabinet = new PageUserCabinet(parent);
            parent.frame.Content = userCabinet;
        }

        private void BtnReceipt_Click(object sender, RoutedEventArgs e)
        {
            parent.UpdateUserSession();
            // The receipt covers every result row, including books whose renewal failed.
            new PrintOperPage(renewedBooks, App.CurrentUser.UserName, App.CurrentUser.Id, parent, false, true);
        }
        
        private List<Book> renewBooks = new List<Book>();
        private BindingList<Book> renewedBooks = new BindingList<Book>();

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            lblShowUserName.Content = App.CurrentUser.UserName;
            btnOk.IsEnabled = false;
            btnReceipt.IsEnabled = false;
            
            var infos = new List<TagInfo>();
            // The 1970 value acts as a marker for "no fixed date". With the university format off,
            // each request gets a renewal date of now plus Params.DateRenewCount days (for example
            // 14 days ahead when the count is 14), and its return date stays the 1970 marker. With
            // the format on, both dates take the fixed month 7, day 10 of the current year.
            var dDef = new DateTime(1970, 1, 1); //default
            if (Params.UseUnivercityFormat)
            {
                dDef = new DateTime(DateTime.Now.Year, 7, 10);
            }
            foreach (var book in renewBooks)
            {
                // The book id fills the id, sn and dm fields alike, and result starts as None
                // until the worker fills it in.
                var info =
                    new TagInfo(book.BookId, book.BookId, true)
                    {
                        sn = book.BookId,
                        dm = book.BookId,
                        name = book.BookName,
                        result = OperResults.None,
                        invNumber = book.InvNumber,
                        dateRenew = dDef.Year == 1970 ? DateTime.Now.AddDays(Params.DateRenewCount) : dDef,
                        dateReturn = dDef,
                        DocType = book.BookType
                    };
                infos.Add(info);
            }
            // Starts the asynchronous renewal; results return through DbWorker_RenewBook and then
            // DbWorker_Complete.
            _worker.StartRenewBooks(infos, App.CurrentUser.Id);
        }

        /// <summary>
        /// This page owns the worker handed over by PageUserFormular, so it unsubscribes, clears
        /// the tag store and disposes it here. Any exception during cleanup is swallowed.
        /// </summary>
        private void PageRenewResult_OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _worker.DbWorker.Stop();
                _worker.DbWorker.RenewBook -= DbWorker_RenewBook;
                _worker.DbWorker.Complete -= DbWorker_Complete;
                _worker.Tagstore.Clear();
                _worker.Dispose();
                renewedBooks = null;
                renewBooks.Clear();
                renewBooks.TrimExcess();
                _worker = null;
                
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            }
            catch {}
            
        }


    }
}
