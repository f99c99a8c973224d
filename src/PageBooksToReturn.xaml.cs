/*
 * Shows the books a patron places on the reader before a return, and decides whether the return
 * may go ahead. On Loaded a MainWorker is created, and its tag store's Added and Removed events
 * are sent to the UI thread, where they add or remove rows in a BindingList bound to the grid. For
 * each new tag, GetBookRights may look up the owner's debt, caching owners in users and showing
 * the first return message through ErrorMsg. The continue button computes an overdue fine from the
 * checked-out books and may show it and keep the patron here; otherwise it hands the still-running
 * worker to PageBooksToReturn2. Unloaded disposes the worker only when that hand-off has not
 * happened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RfidStation.Utils.Enums;
using RfidStation.Utils.Rfid;
using BriviRix;

namespace RfidStation
{
    /// <summary>
    /// Логика взаимодействия для PageBooksToReturn.xaml
    /// </summary>
    public partial class PageBooksToReturn : UserControl
    {
        #region Свойства

        /// <summary>
        /// The default is an empty string, and GetBookRights treats that value as meaning no
        /// message has been shown yet.
        /// </summary>
        public static readonly DependencyProperty ErrorMsgProperty = DependencyProperty.Register(
            "ErrorMsg", typeof(string), typeof(PageBooksToReturn), new PropertyMetadata(""));

        public string ErrorMsg
        {
            get { return (string)GetValue(ErrorMsgProperty); }
            set { SetValue(ErrorMsgProperty, value); }
        }

        #endregion

        private MainWindow parent;
        
        private MainWorker worker;

        /// <summary>
        /// Bound to the grid in the constructor and set to null on Unloaded; the event handlers
        /// check for null so events that arrive after the page is gone are ignored.
        /// </summary>
        private BindingList<Book> books = new BindingList<Book>();

        private DispatcherTimer tmrReadBooks = new DispatcherTimer();
        /// <summary>
        /// Set just before navigating to the next page, and tells Unloaded that the worker now
        /// belongs to that page.
        /// </summary>
        private bool isContinue;

        /// <summary>
        /// Cache of owners whose debt record was already fetched, so an owner with a debt record is
        /// queried at most once while the page is open.
        /// </summary>
        private List<User> users = new List<User>();


        /// <summary>
        ///     Конструктор
        /// </summary>
        /// <param name="owner">Главное окно</param>
        public PageBooksToReturn(MainWindow owner)
        {
            InitializeComponent();
            // Makes the page its own binding source, so XAML bindings to ErrorMsg resolve against
            // this instance.
            DataContext = this;
            grdBooks.ItemsSource = books;

            parent = owner;
            users.Clear();
        }

        /// <summary>
        ///     Обработчик запуска страницы
        /// </summary>
        private void PageBooksToReturn_Loaded(object sender, RoutedEventArgs e)
        {
            // A fresh worker is created on every Loaded, and subscribing right after creation lets
            // each tag it reports reach the handlers.
            worker = new MainWorker(10, false);
            worker.Tagstore.Added += Tagstore_Added;
            worker.Tagstore.Removed += Tagstore_Removed;

            App.PlaySound("PutBooksOnShelf");
        }

        private void Tagstore_Removed(TagInfo el)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The list is null after Unloaded, so a Removed event queued before that is
                    // dropped.
                    if (books == null)
                    {
                        return;
                    }
                    // Only the first row with the tag's BookId is removed; an id that is not in
                    // the list changes nothing.
                    for (var i = 0; i < books.Count; i++)
                    {
                        if (books[i].BookId == el.Id)
                        {
                            books.RemoveAt(i);
                            break;
                        }
                    }
                }
                catch { }
            }));
        }

        private bool GetBookRights(TagInfo book)
        {
            // Returns are allowed without any lookup when the new debt mode is off or the tag has
            // no owner.
            if (!Params.UseNewDebtMode || string.IsNullOrEmpty(book.Owner))
            {
                return true;
            }

            var userId = book.Owner;
            var user = users.Where(x => x.Id == userId).FirstOrDefault();
            if (user != null)
            {
                // A cached owner with no debt record may always return.
                return user.Debt == null || user.Debt.CanReturn;
            }

            string userName;
            bool isPinOk;
            string category;
            UserDebt debt;
            string email;
            bool hasOverdueBooks;
            DbType dbType;
            userName = BookOperations.GetUserName(userId, "", out isPinOk, out category, out debt, out email, out hasOverdueBooks, out dbType);
            // No debt record or no user name means no restriction. Such owners are not cached, so
            // they are looked up again for each of their books.
            if (debt == null || string.IsNullOrEmpty(userName))
            {
                return true;
            }

            users.Add(new User {Debt = debt, Id = userId, UserName = userName});
            // Only the first message is kept: with two indebted owners, the second owner's
            // ReturnMsg does not replace the first.
            if (ErrorMsg == "") 
            {
                ErrorMsg = debt.ReturnMsg;
            }

            return debt.CanReturn;
        }

        private void Tagstore_Added(TagInfo el)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Each tag id appears at most once in the list, so a repeated Added event for the
                // same id is ignored.
                if (books == null || books.Any(b => b.BookId == el.Id))
                {
                    return;
                }

                var rights = GetBookRights(el);
                // A book whose owner may not return it is marked None, which keeps it out of the
                // return and fine checks, since those look only at CheckOut. In offline mode the
                // tag state is replaced.
                var book = new Book
                {
                    BookName = el.Name,
                    BookId = el.Id,
                    Status = rights ? (MainWindow.NotAbisConnect && Params.WorkIfNotAbisConnection ? BookState.CheckOut : el.State) : BookState.None,
                    DateReturn = el.DateReturn,
                    InvNumber = el.InvNumber,
                    Owner = el.Owner,
                    Uid = el.SN
                };
                books?.Add(book);

            }));
        }

        /// <summary>
        ///     Обработчик нажатия кнопки продолжения
        /// </summary>
        private void BtnReturnBooks_Click(object sender, EventArgs e)
        {
            // проверяем есть ли на чем вернуть
            if (books == null)
            {
                return;
            }
            // Nothing can be returned unless at least one book is in CheckOut state, so books that
            // GetBookRights marked None cannot enable continuing on their own.
            if (!books.Any(b => b.Status == BookState.CheckOut))
            {
                return;
            }
            // The timer is stopped while the fine is handled and restarted only if the patron has
            // to stay on this page.
            tmrReadBooks.Stop();
            var debt = GetDebt();
            if (debt > 0)
            {
                // GetDebt caps the sum at MaxFine, so the max-debt message is chosen exactly when
                // the cap is reached.
                var msg = debt >= GlobalConfig.MaxFine ? GlobalConfig.UserMaxDebtMsg : GlobalConfig.UserDebtMsg;
                // The %sum% placeholder is replaced by the fine as a plain number.
                msg = msg.Replace("%sum%", debt.ToString());
                var wnd = new ShareResult(true, false , msg);
                wnd.Show();
                
                // If every checked-out book is at least one whole day past its return date, the
                // patron stays here. If any one is not yet overdue, the return continues, and debt
                // > 0 is passed to the next page as its isIgnoreOverdueBooks flag.
                if (books.Where(book => book.Status == BookState.CheckOut)
                    .All(book => (DateTime.Now - book.DateReturn).Days > 0))
                {
                    tmrReadBooks.Start();
                    return;
                }
            }
            // The worker passes to the next page, so Unloaded no longer stops or disposes it, and
            // this page stops taking its tag events. Books are passed only in offline mode;
            // otherwise the next page fills its own list from the return events.
            isContinue = true;
            worker.Tagstore.Added -= Tagstore_Added;
            worker.Tagstore.Removed -= Tagstore_Removed;
            parent.frame.Content = new PageBooksToReturn2(parent, worker, debt > 0, MainWindow.NotAbisConnect && Params.WorkIfNotAbisConnection ? books : null);
        }

        /// <summary>
        ///     Обработчик выгрузки страницы
        /// </summary>
        private void PageBooksToReturn_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // When the worker was passed on, it stays alive for PageBooksToReturn2; users is
            // dropped in either case.
            if (!isContinue)
            {
                try
                {
                    worker.Stop();
                    worker.Tagstore.Added -= Tagstore_Added;
                    worker.Tagstore.Removed -= Tagstore_Removed;
                    worker.Dispose();
                    worker = null;
                    books = null;
                }
                catch { }

            }
            users = null;

            // Forces a full collection after the worker and lists have been released.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }

        /// <summary>
        /// Fines are computed only when the global config is in use and overdue books may not be
        /// returned without paying; otherwise GetDebt returns 0.
        /// </summary>
        private bool NeedShowErrorMsg => Params.UseGlobalConfig && !GlobalConfig.AllowReturnOverdueBooksWithoutPay;

        private int GetDebt()
        {
            if(!NeedShowErrorMsg) return 0;
            // Only checked-out books count. A return date on or before 1 January 1990 is treated
            // as absent and gives 0 days. TimeSpan.Days counts whole days, so a book due earlier
            // today gives 0.
            var overdueBookInfos = books.Where(book => book.Status == BookState.CheckOut)
                .Select(book => book.DateReturn <= new DateTime(1990, 1, 1) ? 0 : (DateTime.Now - book.DateReturn).Days);
            // Example: books 3 and 5 days overdue, plus one not yet due (negative days, dropped),
            // give 8 days. With OneDayCost 10 the debt is 80, which is then capped at MaxFine.
            var summaryDays = overdueBookInfos.Where(days => days > 0).Sum(days => days);

            var debt = summaryDays* GlobalConfig.OneDayCost;

            if (debt <= GlobalConfig.MaxFine)
            {
                return debt;
            }
            else
            {
                return GlobalConfig.MaxFine;
            }
        }

        /// <summary>
        ///     Обработчик нажатия кнопки назад
        /// </summary>
        private void btnGoBack_Click(object sender, RoutedEventArgs e)
        {
            // Stops the worker but keeps it. isContinue stays false, so Unloaded later
            // unsubscribes and disposes it.
            worker?.Stop();
            parent.SetColor(LightColors.Blue);
            tmrReadBooks.Stop();
            parent.frame.Content = MainWindow.MainPage;
        }
    }
}
