using RfidStation.MyComponents;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RfidStation.Pages
{
    /// <summary>
    /// Окно основной страницы 
    /// </summary>
    public partial class PageMain
    {
        private readonly MainWindow parent;

        /// <summary>
        /// Polls every second so the carousel picks up news loaded into parent.NewsList; runs only
        /// while an RSS source is set and no banner is shown.
        /// </summary>
        private readonly DispatcherTimer _newsShower;

#pragma warning disable S1450
        /// <summary>
        /// Opens the news window after NewsOnTimeout seconds without a click; restarted after each
        /// dialog, so it measures idle time.
        /// </summary>
        private DispatcherTimer tmrShowNews = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Params.NewsOnTimeout)
        };
#pragma warning restore S1450
        /// <inheritdoc />
        public PageMain(MainWindow owner)
        {
            InitializeComponent();
            //основное окно
            parent = owner;

            // Screens taller than 1500 px get wider vertical margins around the carousel.
            carRss.Margin = SystemParameters.PrimaryScreenHeight > 1500 ? new Thickness(20, 100, 20, 100) : new Thickness(20, 10, 10, 20);

            carRss.ItemsSource = parent.NewsList;

            // если указан адрес новостного источника тогда ссылки не показываем
            if (string.IsNullOrEmpty(Params.RssUrl) && Params.ShowSites)
            {
                // Site buttons replace the carousel only when there is no RSS source and ShowSites
                // is on.
                carRss.Visibility = Visibility.Collapsed;

                var un = !string.IsNullOrEmpty(Params.UnivercitySite);
                var lib = !string.IsNullOrEmpty(Params.LibrarySite);

                // прячем или показываем кнопку для ссылки
                btnShowUnivercitySite.Visibility = un ? Visibility.Visible : Visibility.Collapsed;

                btnShowLibrarySite.Visibility = lib ? Visibility.Visible : Visibility.Collapsed;

                // A lone library button moves to column 1 and spans two columns so it sits
                // centred.
                if (lib && !un)
                {
                    // если кнопка с ссылкой библиотеки одна, то перемещаем в центр полностью
                    Grid.SetColumn(btnShowLibrarySite, 1);
                    Grid.SetColumnSpan(btnShowLibrarySite, 2);
                }
                
                // A lone university button keeps its column and spans two.
                if (un && !lib)
                {
                    Grid.SetColumnSpan(btnShowUnivercitySite, 2);
                }
            }
            else
            {
                // иначе прячем немедленнно
                btnShowUnivercitySite.Visibility = Visibility.Collapsed;
                btnShowLibrarySite.Visibility = Visibility.Collapsed;
            }

            // таймер для запуска новостного окна
            tmrShowNews.Tick += TmrShowNews_Tick;

            // кнопка с интерактивом
            btnInteractive.Visibility = String.IsNullOrEmpty(Params.InteractiveUrl) ? Visibility.Collapsed : Visibility.Visible;
            btnNews.Visibility = String.IsNullOrEmpty(Params.NewsUrl) ? Visibility.Collapsed : Visibility.Visible;

            btnShelf.Visibility = Params.UseShelf ? Visibility.Visible : Visibility.Collapsed;

            // двигаем кнопки в зависимости от того, что показывается
            if (btnNews.Visibility == Visibility.Collapsed)
            {
                // если не показывается файл новостей - то вторую кнопку вправо не двигаем
                Grid.SetColumnSpan(btnInteractive, 2);
            }
            else if (string.IsNullOrEmpty(Params.InteractiveUrl))
            {
                // если не показывается интерактив и показывается страница новостей - то  кнопку с новостями двигаем вправо
                Grid.SetColumn(btnNews, 1);
                // Without the interactive button, the news button takes its place from column 1
                // across two columns.
                Grid.SetColumnSpan(btnNews, 2);
            }

            _newsShower = new DispatcherTimer();
            _newsShower.Tick += TmrRssLoad_Tick;
            _newsShower.Interval = TimeSpan.FromSeconds(1);

            //bibl - кнопка возврата книги
            btnReturn.Visibility = Params.AllowReturnWithoutCard ? Visibility.Visible : Visibility.Collapsed;
            // The return button needs both AllowReturnWithoutCard and UseReturnMode.
            if (!Params.UseReturnMode) btnReturn.Visibility = Visibility.Collapsed;
        }

        private void TmrShowNews_Tick(object sender, EventArgs e)
        {
            // в любом случае остановить - иначе откроется дважды, т.к. открывается потом модально
            tmrShowNews.Stop();

            // The timer is already stopped, so the modal dialog is the only thing running until
            // RefreshNewsTimer.
            parent.Rss.LoadRss(Params.NewsUrl, Params.NewsUrl, true);
            parent.Rss.ShowDialog();

            // перезапустить
            RefreshNewsTimer();
        }

        public void StopRss()
        {
            // Called from several handlers; any error while stopping is ignored.
            try { _newsShower.Stop(); }
            catch { }
        }

        public void SetBanner()
        {
            // A banner takes the carousel's place and stops polling; without one, visibility
            // follows the same rule as the constructor.
            if (parent.CurrentBanner == null)
            {
                carRss.Visibility = String.IsNullOrEmpty(Params.RssUrl) && Params.ShowSites ? Visibility.Collapsed : Visibility.Visible;
                _newsShower.Start();
            }
            else
            {
                carRss.Visibility = Visibility.Collapsed;
                StopRss();
            }
        }

        private void TmrRssLoad_Tick(object sender, EventArgs e)
        {
            ShowRss();
        }

        private void ShowRss()
        {
            // Only an empty string disables the refresh here.
            if (Params.RssUrl == "") return;

            try
            {
                // Locks the list object itself, so whatever fills NewsList must lock the same
                // object for this to exclude it.
                lock (parent.NewsList)
                {
                    // The carousel changes only while parent.NeedToUpdateNews is set; the flag is
                    // not reset here.
                    if (parent.NeedToUpdateNews)
                    {
                        if (parent.NewsList.Count > 0)
                        {
                            // Rebinding and restoring CurrentRssItem keeps the carousel on the
                            // item the parent considers current.
                            carRss.ItemsSource = parent.NewsList;
                            carRss.Visibility = Visibility.Visible;
                            carRss.SelectedItem = parent.CurrentRssItem;
                        }
                        else
                        {
                            carRss.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            catch
            {
            }
        }   
        
        /// <summary>
        ///  обработка кнопки возврата книг
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnReturn_Click(object sender, EventArgs e)
        {
            // Polling stops before leaving, because the timer would keep touching this page's
            // carousel.
            StopRss();
            
            parent.frame.Content = new PageBooksToReturn(parent);
        }


        private void BtnUserCabinet_Click(object sender, RoutedEventArgs e)
        {
            StopRss();            
            parent.frame.Content = new PageWaitingForUserCard(parent);
        }

        /// <summary>
        /// ссылка на сайт университета
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnShowUnivercitySite_Click(object sender, RoutedEventArgs e)
        {
            // Link restriction is lifted only when AllowDomain is exactly "ignore".
            // остановка таймера, иначе он откроет то же окно поверх открытого
            tmrShowNews.Stop();
            parent.Rss.LoadRss(Params.UnivercitySite, Params.UnivercitySite, Params.AllowDomain == "ignore");
            parent.Rss.ShowDialog();

            // перезапустить
            RefreshNewsTimer();
        }

        /// <summary>
        /// ссылка на сайт библиотеки
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnShowLibrarySite_Click(object sender, RoutedEventArgs e)
        {
            // остановка таймера, иначе он откроет то же окно поверх открытого
            tmrShowNews.Stop();
            parent.Rss.LoadRss(Params.LibrarySite, Params.LibrarySite, Params.AllowDomain == "ignore");
            parent.Rss.ShowDialog();

            // перезапустить
            RefreshNewsTimer();
        }

        private void carRss_ItemClick(object sender, string url)
        {
            // For carousel items, AllowDomain is passed as the second argument instead of the item
            // URL.
            // остановка таймера, иначе он откроет то же окно поверх открытого
            tmrShowNews.Stop();
            parent.Rss.LoadRss(url, Params.AllowDomain, Params.AllowDomain == "ignore");
            parent.Rss.ShowDialog();

            // перезапустить
            RefreshNewsTimer();
        }

        #region Обработчики событий

        /// <summary>
        /// обработчик загрузки страницы
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PageMain_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The cache worker runs only while the main page is loaded; Unloaded stops it.
            parent.CacheWorker?.Start();
            // Each timer starts only if its URL is configured, matching the button visibility set
            // in the constructor.
            if (!String.IsNullOrEmpty(Params.NewsUrl)) tmrShowNews.Start();
            if (!string.IsNullOrEmpty(Params.RssUrl)) _newsShower.Start();
            // A banner that came or expired while another page was shown takes effect here.
            SetBanner();
        }
        
        /// <summary>
        /// выгрузка страницы
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PageMain_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloading must not fail, so errors from stopping timers or the worker are ignored.
            try
            {
                // остановка таймеров
                tmrShowNews.Stop();
                _newsShower.Stop();

                parent.CacheWorker?.Stop();

                // чистка памяти                
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// интерактив
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnInteractive_Click(object sender, RoutedEventArgs e)
        {
            // остановка таймера
            tmrShowNews.Stop();

            try
            {
                // окно интерактива
                btnInteractive.IsEnabled = false;
                WindowRss win = new WindowRss();

                // просто грузится главная страница указанная в интерактив-параметрах
                // по ссылкам перейти нельзя
                win.LoadRss(Params.InteractiveUrl, Params.InteractiveUrl, true);
                win.ShowDialog();
            }
            finally
            {
                btnInteractive.IsEnabled = true;
            }


            // перезапустить
            RefreshNewsTimer();
        }

        /// <summary>
        /// переход к окну с новостями
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnNews_Click(object sender, RoutedEventArgs e)
        {
            // остановка таймера
            tmrShowNews.Stop();

            parent.Rss.LoadRss(Params.NewsUrl, Params.NewsUrl, true);
            parent.Rss.ShowDialog();

            // перезапустить
            RefreshNewsTimer();
        }

        /// <summary>
        /// Restarting resets the countdown to the full NewsOnTimeout; does nothing without NewsUrl.
        /// </summary>
        private void RefreshNewsTimer()
        {
            if (!string.IsNullOrEmpty(Params.NewsUrl))
            {
                // Stop then Start restarts the interval from zero rather than continuing the old
                // one.
                tmrShowNews.Stop();
                tmrShowNews.Start();
            }
        }

        private void btnShelf_Click(object sender, RoutedEventArgs e)
        {
            StopRss();
            parent.frame.Content = new ShelfPage(parent);
        }
    }
}
