/*
 * Shows a reader's account in three tabs: books on hand (index 0), orders (1) and recommendations
 * (2). Each tab's list is fetched once, on demand, through a private MainWorker, and the DbWorker
 * events fill the list of whichever tab is currently selected. The page also offers renewal of
 * checked books, receipt printing and sending the list by mail. Renewal hands the running worker
 * to PageRenewResult and clears _isNeedStop, so this page's Unloaded handler leaves that worker
 * running and PageRenewResult disposes it instead.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RfidStation.AdditionalWindows;
using RfidStation.Utils.Mail;
using RfidStation.Utils.Rfid;
using Message = RfidStation.AdditionalWindows.Message;

namespace RfidStation
{
    public partial class PageUserFormular : UserControl
    {
        private MainWindow parent;
        /// <summary>
        /// These three flags mark which tabs have finished loading, so switching back to a tab
        /// reuses its list instead of fetching it again.
        /// </summary>
        private bool _loadBooksFinished;
        private bool _loadOrdersFinished;
        private bool _loadRecFinished;
        private MainWorker _worker;

        private BindingList<Book> _userBooks = new BindingList<Book>();
        private BindingList<Book> _orderBooks = new BindingList<Book>();
        private BindingList<Book> _recommendBooks = new BindingList<Book>();
        /// <summary>
        /// Cleared only when the worker is handed to PageRenewResult, which then becomes
        /// responsible for stopping and disposing it.
        /// </summary>
        private bool _isNeedStop = true;
        /// <summary>
        /// Set to false in the constructor when the user's Debt object forbids taking; it then also
        /// keeps the renew button disabled.
        /// </summary>
        private readonly bool _isCanRenew = true;
        
        private readonly SolidColorBrush _scbNormal = new SolidColorBrush(Colors.White);
        private readonly SolidColorBrush _scbDebt = new SolidColorBrush(Colors.Coral);

        public PageUserFormular(MainWindow owner)
        {
            InitializeComponent();
            parent = owner;
            grdUserBooks.ItemsSource = _userBooks;
            grdOrderBooks.ItemsSource = _orderBooks;
            grdRecommendedBooks.ItemsSource = _recommendBooks;
            _worker = new MainWorker(10, true);
            _worker.DbWorker.GetBookInfo += DbWorker_GetBookInfo;
            _worker.DbWorker.Complete += DbWorker_Complete;
            // Navigation and action buttons start disabled; DbWorker_Complete enables them after
            // the first tab finishes loading.
            btnGoBack.IsEnabled = false;
            btnReceipt.IsEnabled = false;
            btnRenew.IsEnabled = false;
            btnSendToEmail.Visibility = Params.UseGlobalConfig && GlobalConfig.IsSendMails && !String.IsNullOrEmpty(App.CurrentUser.EMail)
                ? Visibility.Visible
                : Visibility.Collapsed;
            btnSendToEmail.IsEnabled = false;
            if (!Params.UseOrders)
            {
                tabOrderBooks.Visibility = Visibility.Hidden;
            }

            if (!Params.UseRecommends)
            {
                tabRecommended.Visibility = Visibility.Hidden;
            }

            // Counts the renew, receipt and back buttons and repositions them by how many remain.
            // With renew hidden and the printer mode set to No, one remains, and back moves to
            // column 3. With only the printer mode No, two remain, and renew moves to column 5.
            var visibleButtons = 3;
            if (!Params.UseRenew)
            {
                btnRenew.Visibility = Visibility.Hidden;
                visibleButtons--;
            }

            if (Params.PrinterMode == PrinterCheck.PrinterMode.No)
            {
                btnReceipt.Visibility = Visibility.Hidden;
                visibleButtons--;
            }
            
            switch (visibleButtons)
            {
                case 1: // оставили одну только кнопку Возврат...
                    Grid.SetColumn(btnGoBack, 3);
                    break;
                case 2: if (Params.PrinterMode == PrinterCheck.PrinterMode.No)
                    {
                        Grid.SetColumn(btnRenew, 5); //оставили возврат и продление
                    }
                    // если остались печать и возврат - то все остается как был
                    break;
            }

            if (App.CurrentUser.Debt != null && !App.CurrentUser.Debt.CanTake)
            {
                _isCanRenew = false;
            }
        }

        private void DbWorker_GetBookInfo(TagInfo el)
        {
            this.Dispatcher.BeginInvoke((Action) delegate
            {
                try
                {
                    // The target list is chosen by the selected tab at the time the row is
                    // handled. TabsfFormular_SelectionChanged disables the tab control while a
                    // load runs, so rows cannot land in another tab's list.
                    switch (tabsFormular.SelectedIndex)
                    {
                        case 0:
                            // The null-conditional Add skips rows arriving after ClearLists has
                            // nulled the lists on navigation.
                            _userBooks?.Add(new Book()
                            {
                                BookId = el.Id,
                                BookName = el.Name,
                                Status = el.State,
                                InvNumber = el.InvNumber,
                                PlaceKeeping = el.Place,
                                DateReturn = el.DateReturn,
                                BookType = el.DocType
                            });
                            break;
                        case 1:
                            // Order rows are marked with the NotDone resource string for their
                            // order status.
                            _orderBooks?.Add(new Book()
                            {
                                BookId = el.Id,
                                BookName = el.Name,
                                Status = el.State,
                                InvNumber = el.InvNumber,
                                PlaceKeeping = el.Place,
                                DateReturn = el.DateReturn,
                                OrderStatus = (string)System.Windows.Application.Current.Resources["NotDone"],
                                BookType = el.DocType
                            });
                            break;
                        case 2:
                            _recommendBooks?.Add(new Book()
                            {
                                BookId = el.Id,
                                BookName = el.Name,
                                Status = el.State,
                                InvNumber = el.InvNumber,
                                PlaceKeeping = el.Place,
                                DateReturn = el.DateReturn,
                                BookType = el.DocType
                            });
                            break;
                    }
                }
                catch {}
            });
        }

        /// <summary>
        /// Marks the selected tab as loaded and enables buttons from that tab's list. Receipt needs
        /// rows and a printer mode other than No; renew also needs _isCanRenew. The back button and
        /// tabs are re-enabled even if the block throws.
        /// </summary>
        private void DbWorker_Complete()
        {
            this.Dispatcher.BeginInvoke((Action)delegate
            {
                try
                {
                    switch (tabsFormular.SelectedIndex)
                    {
                        case 0:
                            _loadBooksFinished = true;
                            btnReceipt.IsEnabled = _userBooks != null && _userBooks.Count > 0 && Params.PrinterMode != PrinterCheck.PrinterMode.No;
                            btnRenew.IsEnabled = _userBooks != null && _userBooks.Count > 0 && _isCanRenew;
                            btnSendToEmail.IsEnabled = _userBooks != null && _userBooks.Count > 0;
                            // The prompt sound plays only when the on-hand list has rows to renew.
                            if (_userBooks != null && _userBooks.Count > 0) App.PlaySound("ChooseBooksForRenew");
                            break;
                        case 1:
                            _loadOrdersFinished = true;
                            btnReceipt.IsEnabled = _orderBooks != null && _orderBooks.Count > 0 && Params.PrinterMode != PrinterCheck.PrinterMode.No;
                            btnSendToEmail.IsEnabled = _orderBooks != null && _orderBooks.Count > 0;
                            break;
                        case 2:
                            _loadRecFinished = true;
                            btnSendToEmail.IsEnabled = false;
                            break;
                    }
                }
                catch {}
                btnGoBack.IsEnabled = true;
                tabsFormular.IsEnabled = true;
            });
        }

        /// <summary>
        /// A click on a row flips the IsChecked flag of the selected book, found by reference. For
        /// example, clicking the same row twice leaves it unchecked.
        /// </summary>
        private void GrdUserBooks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_userBooks == null) return;
            for (int i = 0; i < _userBooks.Count; i++)
            {
                if (_userBooks[i] == grdUserBooks.SelectedItem)
                {
                    _userBooks[i].IsChecked = !_userBooks[i].IsChecked;
                }
            }
        }

        /// <summary>
        /// Starts the load for a tab on its first visit and locks the tabs and back button until
        /// DbWorker_Complete. On later visits it only restores button states from the list already
        /// held. Renewal is possible only on tab 0, and tab 2 allows neither receipt nor mail.
        /// </summary>
        private void TabsfFormular_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Выбор строки в таблицах вкладок тоже доходит сюда; учитывается только смена вкладки
            if (e.OriginalSource != tabsFormular) return;
            switch (tabsFormular.SelectedIndex)
            {
                case 0:
                    if (!_loadBooksFinished)
                    {
                        _worker?.StartLoadUserBooks(App.CurrentUser.Id);
                        btnGoBack.IsEnabled = false;
                        tabsFormular.IsEnabled = false;
                        btnReceipt.IsEnabled = false;
                        btnSendToEmail.IsEnabled = false;
                    }
                    else
                    {
                        btnReceipt.IsEnabled = _userBooks != null && _userBooks.Count > 0 && Params.PrinterMode != PrinterCheck.PrinterMode.No;
                        btnRenew.IsEnabled = _userBooks != null && _userBooks.Count > 0 && _isCanRenew;
                        btnSendToEmail.IsEnabled = _userBooks != null && _userBooks.Count > 0;
                    }
                    break;
                case 1:
                    btnRenew.IsEnabled = false;
                    if (!_loadOrdersFinished)
                    {
                        _worker?.StartLoadOrderBooks(App.CurrentUser.Id);
                        btnGoBack.IsEnabled = false;
                        tabsFormular.IsEnabled = false;
                        btnReceipt.IsEnabled = false;
                        btnSendToEmail.IsEnabled = false;
                    }
                    else
                    {
                        btnReceipt.IsEnabled = _orderBooks != null && _orderBooks.Count > 0 && Params.PrinterMode != PrinterCheck.PrinterMode.No;
                        btnSendToEmail.IsEnabled = _orderBooks != null && _orderBooks.Count > 0;
                    }
                    break;
                case 2:
                    btnRenew.IsEnabled = false;
                    btnReceipt.IsEnabled = false;
                    btnSendToEmail.IsEnabled = false;
                    if (!_loadRecFinished)
                    {
                        _worker?.StartLoadRecBooks(App.CurrentUser.Id);
                        btnGoBack.IsEnabled = false;
                        tabsFormular.IsEnabled = false;
                    }
                    break;
            }

            parent.UpdateUserSession();
        }

        private void BtnGoBack_Click(object sender, RoutedEventArgs e)
        {
             // The lists are nulled before navigating, which is why the event handlers and button
             // checks test them for null.
             ClearLists();
            parent.UpdateUserSession();
            parent.frame.Content = new PageUserCabinet(parent);
        }
        /// <summary>
        /// Очищение списков выданых книг и книг на выдачу
        /// </summary>
        private void ClearLists()
        {
            try
            {
                _orderBooks = null;
                _recommendBooks = null;
                _userBooks = null;
            }
            catch {}
        }

        private void BtnRenew_Click(object sender, RoutedEventArgs e)
        {
            parent.UpdateUserSession();
            // Nothing happens when no book is checked. Under the university format, renewal is
            // silently refused in any month after the second.
            if (_userBooks.Count(x => x.IsChecked) == 0) return;
            if (Params.UseUnivercityFormat)
            {
                if (DateTime.Now.Month > 2) return;
            }

            // Refused when any checked book is overdue, unless the settings allow overdue
            // renewals.
            if (!CheckBooksForRenew())
            {
                new Message("Просроченные книги запрещены к продлению").ShowDialog();
                return;
            }
            // The worker is passed on still running and subscribed, so this page's Unloaded
            // handler must not stop it.
            _isNeedStop = false;
            var pageRenewRes = new PageRenewResult(parent, 
                _userBooks.Where(x => x.IsChecked).ToList(),
                _worker);
            parent.frame.Content = pageRenewRes;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            lblShowUserName.Content = App.CurrentUser.UserName;
        }


        private void BtnReceipt_Click(object sender, RoutedEventArgs e)
        {
            parent.UpdateUserSession();
            // Prints the on-hand list or the order list depending on the tab, passing true for
            // orders. The statistic is saved only when a non-empty list was printed.
            switch (tabsFormular.SelectedIndex)
            {
                case 0:
                    if (_userBooks != null && _userBooks.Count > 0)
                    {
                        new PrintMyBooksPage(_userBooks, App.CurrentUser.UserName, App.CurrentUser.Id, false, parent);
                        MainWindow.TelriRiaDb.SaveStat(StatEvents.VisitorPrint, App.CurrentUser.Id, 0);
                    }
                    break;
                case 1:
                    if (_orderBooks != null && _orderBooks.Count > 0)
                    {
                        new PrintMyBooksPage(_orderBooks, App.CurrentUser.UserName, App.CurrentUser.Id, true, parent);
                        MainWindow.TelriRiaDb.SaveStat(StatEvents.VisitorPrint, App.CurrentUser.Id, 0);
                    }
                    break;
            }
        }

        private void GrdUserBooks_RowLoaded(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Stops and disposes the worker only when this page still owns it, that is, when the user
        /// did not move on to renewal.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_isNeedStop)
            {
                try
                {
                    _worker.DbWorker.Stop();
                    _worker.DbWorker.GetBookInfo -= DbWorker_GetBookInfo;
                    _worker.DbWorker.Complete -= DbWorker_Complete;
                    _worker.Dispose();
                    _worker = null;
                }
                catch {}
            }

            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }

        /// <summary>
        /// Adds up the whole days overdue for every checked book and allows renewal only when the
        /// total is zero. Return dates at or before the 1990 cut-off count as having no date. For
        /// example, a checked book due three days ago adds 3 and blocks renewal, while one overdue
        /// by less than a full day adds 0.
        /// </summary>
        private bool CheckBooksForRenew()
        {
            if (Params.AllowRenewOverdueBooks) return true;
            var DaysDiff = 0;
            foreach (var book in _userBooks)
            {
                if (book.IsChecked)
                {
                    DaysDiff += book.DateReturn > new DateTime(1990, 1, 1) ? Math.Max(0, (DateTime.Now - book.DateReturn).Days) : 0;
                }
            }
            return DaysDiff <= 0;
        }

        private void btnSendToEmail_Click(object sender, RoutedEventArgs e)
        {
            // The title depends on the selected tab, and it also picks the mail kind passed to
            // Mail.CreateBody. The on-hand title maps to the return kind, and anything else maps
            // to the order kind.
            var title = "";
            switch (tabsFormular.SelectedIndex)
            {
                case 0:
                    title = "Книги на балансе";
                    break;
                case 1:
                    title = "Заказанная литература";
                    break;
            }
            try
            {
                var body = Mail.CreateBody(GlobalConfig.BooksOnHandsEmailTemplate,
                    (tabsFormular.SelectedIndex == 1 ? _orderBooks : _userBooks).ToList(),
                    App.CurrentUser, 
                    title == "Книги на балансе" ? "Возврат" : "Заказ");
                parent.MailHolder?.Add(new Mail(GlobalConfig.MailSubject, body, App.CurrentUser.EMail, title, App.CurrentUser.UserName));
            }
            catch {}
        }
    }
}
