/*
 * Runs the station's main window. The constructor builds the UI resources, timers, database
 * objects, the optional smart shelf and the optional serial card scanner, then shows the main
 * page. A card label can arrive from timer polling of the card reader, from the serial port or
 * from keystrokes, and every label ends in CardLabelProcess on the UI thread. CardLabelProcess
 * either closes the session (empty label) or resolves the label to a user: an optional id lookup,
 * an optional PIN window, then a name lookup, and on success it opens the user cabinet page. A
 * status timer checks the devices every 5 seconds; when no Abis is reachable it starts a 5 second
 * reconnect timer. A background thread polls the RSS feed, and shelf tag events are passed to the
 * UI thread into binding lists.
 */
namespace RfidStation
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;


    using BriviRix;

    using Keyboard;

    using Microsoft.Win32;

    using SimpleRss;

    using SmartShelf;
    using SmartShelf.Core.Shelf;
    using SmartShelf.Core.Shelf.Db;


    using RfidStation.Pages;
    using RfidStation.Resources.Enums;
    using RfidStation.Utils;
    using RfidStation.Utils.Enums;
    using RfidStation.Utils.Mail;

    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Set true by SetAbisErrorConnect when no Abis can be reached, and set back to false when
        /// TmrAbisConnect_Tick reconnects.
        /// </summary>
        public static bool NotAbisConnect = false;
        /// <summary>
        /// This window only checks the count of these offline collections and hands them to an
        /// OfflineWorker after a reconnect.
        /// </summary>
        public static List<string> OfflineReturnedBooks = new List<string>();
        public static Dictionary<string, List<string>> OfflineTakes = new Dictionary<string, List<string>>();

        #region ИКОНКИ

        /// <summary>
        /// Иконка Абис работает
        /// </summary>
        public static ImageSource ImgIrbisOk =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/ирбис.png"));

        /// <summary>
        /// Иконка Абис не работает
        /// </summary>
        public static ImageSource ImgIrbisBad =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/ирбис1.png"));

        /// <summary>
        /// Иконка Ридер работает
        /// </summary>
        public static ImageSource ImgRfidOk =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/полка.png"));

        /// <summary>
        /// Иконка Ридер не работает
        /// </summary>
        public static ImageSource ImgRfidBad =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/полка1.png"));

        /// <summary>
        /// Иконка Ридер карты работает
        /// </summary>
        public static ImageSource ImgCardOk =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/карта.png"));

        /// <summary>
        /// Иконка Ридер Карты не работает
        /// </summary>
        public static ImageSource ImgCardBad =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/карта1.png"));

        /// <summary>
        /// Иконка Принтер работает
        /// </summary>
        public static ImageSource ImgPrinterOk =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/принтер.png"));

        /// <summary>
        /// Иконка Принтер не работает
        /// </summary>
        public static ImageSource ImgPrinterBad =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/принтер1.png"));

        /// <summary>
        /// Иконка БД работает
        /// </summary>
        public static ImageSource ImgDbOk =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/сервер.png"));

        /// <summary>
        /// Иконка БД не работает
        /// </summary>
        public static ImageSource ImgDbBad =
            BitmapFrame.Create(
                new Uri("pack://application:,,,/RfidStation;component/Resources/Statuses/сервер1.png"));
        #endregion

        /// <summary>
        /// Background thread that runs LoadRss for the life of the window; Window_Closed aborts it.
        /// </summary>
        private readonly Thread _newsUpdater;

        /// <summary>
        /// Created only when Params.UseGlobalConfig is set; it feeds ConfigCacheUpdated with a one
        /// minute interval argument.
        /// </summary>
        public RfidStation.Utils.CacheWorker CacheWorker;

        /// <summary>
        /// Always created; its ConfigUpdated callback writes the received rows into config.ini and
        /// reloads Params.
        /// </summary>
        public RfidStation.Utils.ConfigWorker ConfigWorker;

        /// <summary>
        /// Calls BannersUpdated with a 30 second interval argument.
        /// </summary>
        public Utils.BannersWorker BannersWorker;

        private Utils.Banner _currentBanner;

        /// <summary>
        /// Holds a string-to-string dictionary of settings.
        /// </summary>
        private Dictionary<string, string> ConfigList { get; set; }

        /// <summary>
        /// Stays null unless GlobalConfig.IsSendMails was true when the window was built.
        /// </summary>
        public MailHolder MailHolder { get; set; }

        /// <summary>
        /// Raises PropertyChanged so bindings on the window refresh. BannersUpdated sets it, and
        /// the banner expiry timer clears it.
        /// </summary>
        public Utils.Banner CurrentBanner
        {
            get
            {
                return this._currentBanner;
            }

            set
            {
                this._currentBanner = value;
                this.OnPropertyChanged("CurrentBanner");
            }
        }

        /// <summary>
        /// Created once in the constructor and used for the pulse, users, statistics and error
        /// events. It is static, so pages can reach it without a window reference.
        /// </summary>
        public static DbWork TelriRiaDb;
        /// <summary>
        /// Turns a card label into a user id, but only when Params.NeedUserCardUpdate is set.
        /// </summary>
        public WorkWithUserDb UserDb;

        /// <summary>
        /// Если false, то события в ленте не обновились. На страничке ленты событий бужет видна звездочка 
        /// </summary>
        public bool NeedToUpdateNews;

        /// <summary>
        /// Set when MainPage loads. LoadRss sets it back to null under _lockObj when it replaces
        /// the news list.
        /// </summary>
        public RssItem CurrentRssItem;

        /// <summary>
        /// Created only when the card scanner is enabled and a COM port is configured. It uses 9600
        /// baud, 8 data bits, no parity, one stop bit and 5 second timeouts.
        /// </summary>
        public SerialPort serialPort;

        /// <summary>
        /// Null unless Params.UseShelf is set; Window_Closing touches it only under the same flag.
        /// </summary>
        public SmartShelfWorker smartShelfWorker;

        /// <summary>
        /// The setter goes through SetCardMode. SetCardMode stores nothing when the frame is not
        /// showing PageWaitingForUserCard, so the getter can keep returning an older mode.
        /// </summary>
        public UserCardModes UserCardMode
        {
            get { return _cardMode; }
            set { SetCardMode(value); }
        }

        /// <summary>
        /// Режимы обработки карты пользователя
        /// </summary>
        public enum UserCardModes
        {
            /// <summary>Стандартный режим - работа в обычном цикле</summary>
            None = 0,

            /// <summary>Неизвестная карта</summary>
            UnknownCard = 1,
        }

        /// <summary>
        /// Set by SelectLangButton, which parses the selected button's Name into Languages.
        /// </summary>
        public Languages CurrentLang;

        public FontTypes CurrentFont = FontTypes.Normal;

        /// <summary>
        /// A single PageMain instance, reused every time the frame goes back to the main page, so
        /// its state outlives sessions.
        /// </summary>
        public static Pages.PageMain MainPage;

        /// <summary>
        /// Started by SetAbisErrorConnect and stopped by its own tick on success. While it runs,
        /// the status tick does no new error handling.
        /// </summary>
        private readonly DispatcherTimer _tmrAbisConnect = new DispatcherTimer();

        /// <summary>
        /// Guards the reset of CurrentRssItem in LoadRss, which runs on the background thread.
        /// </summary>
        private readonly object _lockObj = new object();

        /// <summary>
        /// Вотчер для обработки изменнения файлов настроек
        /// </summary>
        private FileSystemWatcher watcher;

        /// <summary>
        /// Таймер опроса метки пользователя. Создаем заранее для того, чтобы из любой ситуации можно было его остановить
        /// </summary>
        public DispatcherTimer TmrCardLabel = new DispatcherTimer();

        /// <summary>
        /// Таймер, который закроет сессию пользователя
        /// </summary>
        public DispatcherTimer TmrCardExpired = new DispatcherTimer();

        /// <summary>
        /// Flipped on every config.ini change event, so only every other event reloads the
        /// settings.
        /// </summary>
        private bool needReload { get; set; } = true;

        private DispatcherTimer tmrCheckIsBannerExpired = new DispatcherTimer() { Interval = TimeSpan.FromMinutes(1) };


        /// <summary>
        /// Mirror of the shelf's tag store, keyed by DM. It is changed only inside
        /// Dispatcher.BeginInvoke calls, that is on the UI thread.
        /// </summary>
        public BindingList<ShelfTagStore.ShelfTagInfo> shelfBooks = new BindingList<ShelfTagStore.ShelfTagInfo>();
        /// <summary>
        /// Filled from the shelf database worker's ReturnedBook event; each added entry also
        /// restarts the book animation.
        /// </summary>
        public BindingList<ShelfTagStore.ShelfTagInfo> returnedBooks = new BindingList<ShelfTagStore.ShelfTagInfo>();

        /// <summary>
        /// Список всех пользователей, которые пользуются данной станцией. Необходимо для хранения индиивидуальной информации
        /// </summary>
        public List<User> Users = new List<User>();

        /// <summary>
        /// Список новостей из RSS ленты
        /// </summary>
        public List<RssItem> NewsList = new List<RssItem>();

        /// <summary>
        /// Окно вывода рсс ленты на станции
        /// </summary>
        public WindowRss Rss;

        /// <summary>
        /// Filled by LoadLangs with one button per language that parsed. SelectLangButton and
        /// App_ResourceChanged look buttons up here.
        /// </summary>
        private readonly Dictionary<Languages, LangButton> _langButtons = new Dictionary<Languages, LangButton>();

        /// <summary>
        /// Признак остановки загрузки ленты новостей
        /// </summary>
        private bool _stopRssLoad;

        /// <summary>
        /// Последнее время нажатия кнопок со сканера штрихкодов
        /// </summary>
        public DateTime LastReadKey = DateTime.MinValue;

        /// <summary>
        /// Отсканированные с читателя значения
        /// </summary>
        public string ReadedLabel = string.Empty;

        /// <summary>
        /// Режим обработки нажатых карт пользователя
        /// </summary>
        private UserCardModes _cardMode;

        /// <summary>
        /// Recomputed every 5 seconds by TmrShowStatuses_Tick and reported every 60 seconds by
        /// TmrCheckRfidAndPrinter_Tick.
        /// </summary>
        private bool _isRfidOk;

        private bool _isCardReaderOk;

        /// <summary>
        /// Created on each reconnect that has offline data to replay, and stopped when both Abis
        /// connections are lost again.
        /// </summary>
        private RfidStation.Utils.OfflineWorker off_worker;

        /// <summary>
        /// Counts consecutive empty polls of the card reader. The first three empty polls are
        /// tolerated; the fourth is handled as card removal.
        /// </summary>
        private int cardDontReadTryCount;

        /// <summary>
        /// Collects chunks from the serial scanner until the text is long enough to count as a card
        /// code.
        /// </summary>
        string barcodeString = "";

        /// <summary>
        /// Time of the last serial chunk; a gap of more than one second starts a new code.
        /// </summary>
        DateTime _lastScanerRead = DateTime.Now;

        /// <summary>
        /// Конструктор окна
        /// </summary>
        public MainWindow()
        {
            // A failure to build the XAML shows the message and stack trace, then ends the
            // process.
            try
            {
                this.InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace);
                Environment.Exit(0);
            }

            this.Rss = new WindowRss();
            this.SetUiStyle();
            this.tbTelriRia.Visibility = Params.ShowTelriRiaSite ? Visibility.Visible : Visibility.Collapsed;

            this.LoadLogo();
            this.LoadBackImage();
            this.LoadLangs();

            // DispatcherTimers tick on the UI thread, so none of these timers fires before the
            // constructor returns, even though they are started here.
            this.SetTimers();
            this.SetConfigWatcher();
            // Blue is the idle backlight color; CloseUserSession sets it back to blue.
            this.SetColor(LightColors.Blue);


            TelriRiaDb = new DbWork(Params.IdDataSource);
            // SetTimers ran before the database was made, so the first pulse is sent here.
            this.TmrSendPulse_Tick(null, null);

            // The global config is loaded once, synchronously, from the database; the cache worker
            // then keeps it up to date.
            if (Params.UseGlobalConfig)
            {
                GlobalConfig.LoadData(TelriRiaDb);
                CacheWorker = new RfidStation.Utils.CacheWorker(
                    Params.IdDataSource,
                    this.ConfigCacheUpdated,
                    TimeSpan.FromMinutes(1));
            }

            // The shelf's tag store and database worker events are wired below; each handler
            // passes its work to the UI thread itself.
            if (Params.UseShelf)
            {
                this.smartShelfWorker = new SmartShelfWorker(
                    Params.ShelfIp,
                    Params.ShelfPort,
                    2,
                    Params.ShelfAnts,
                    Params.IdDataSource,
                    Params.ShelfSn);

                this.smartShelfWorker.Tagstore.Added += Tagstore_Added;
                this.smartShelfWorker.Tagstore.Updated += Tagstore_Updated;
                this.smartShelfWorker.Tagstore.Removed += Tagstore_Removed;
                this.smartShelfWorker.DbWorker.ReturnedBook += DbWorker_ReturnedBook;
            }

            // Always runs, whether or not the global config is used.
            this.ConfigWorker = new ConfigWorker(
                Params.IdDataSource,
                this.ConfigUpdated,
                TimeSpan.FromMinutes(1));
            UserDb = new WorkWithUserDb(Params.GetUserIdCmd, Params.UserCardSqlConnectionString);

            this.Users = TelriRiaDb.GetUsers();
            if (this.Users == null)
            {
                //переключили бд eductaion, старый ide со старой бд нет таблицы users
                //т.е. какое-то время эта таблица будет пуста
                this.Users = new List<User>();
            }

            // The station always starts with the normal font selected.
            this.SelectFontButton(this.btnFont);

            // Falls back to the first loaded language when the start language has no button; First
            // throws if no language button was loaded at all.
            this.SelectLangButton(this._langButtons.ContainsKey(Params.StartLang) ? this._langButtons[Params.StartLang] : this._langButtons.Values.First());

            // The thread is marked background, so it does not keep the process alive after the
            // window exits.
            this._newsUpdater = new Thread(this.LoadRss) { IsBackground = true };
            this._newsUpdater.Start();
            // Loaded and Unloaded switch _stopRssLoad, so the feed is polled only while the main
            // page is on screen.
            MainPage = new Pages.PageMain(this);
            MainPage.Loaded += new System.Windows.RoutedEventHandler((o, e) =>
            {
                this._stopRssLoad = false;
                this.CurrentRssItem = MainPage.carRss.SelectedItem;
            });
            MainPage.Unloaded += new System.Windows.RoutedEventHandler((o, e) => { try { this._stopRssLoad = true; } catch { } });

            // Only configures the port and attaches the DataReceived handler; no read happens
            // here.
            if (Params.UseCardScanner && !String.IsNullOrEmpty(Params.CardScannerComPort))
            {
                serialPort = new SerialPort(Params.CardScannerComPort, 9600, Parity.None, 8, StopBits.One);
                serialPort.Handshake = Handshake.None;
                serialPort.ReadTimeout = 5000;
                serialPort.WriteTimeout = 5000;
                serialPort.DataReceived += _serialPort_DataReceived;
            }

            // In contactless mode the frame starts on WaitBookContactless instead of the main
            // page.
            this.frame.Content = Params.WorkMode != WorkMode.Contactless ? (object)MainPage : new WaitBookContactless(this);

            // Banner refresh runs in every mode; BannersUpdated pushes the result to PageMain when
            // it is shown.
            this.BannersWorker = new RfidStation.Utils.BannersWorker(Params.IdDataSource, this.BannersUpdated, TimeSpan.FromSeconds(30));

            if (GlobalConfig.IsSendMails)
            {
                this.MailHolder = new MailHolder(GlobalConfig.MailServerInfo);
            }

            // Ctrl+Shift+S runs the ShowHideConsole command; the command binding is needed so the
            // command has a handler on this window.
            ShowHideConsole showHide = new ShowHideConsole();
            InputBinding ib = new InputBinding(showHide, new KeyGesture(Key.S, ModifierKeys.Control|ModifierKeys.Shift));
            InputBindings.Add(ib);

            CommandBinding cb = new CommandBinding(showHide);
            CommandBindings.Add(cb);
        }

        /// <summary>
        /// Runs on the serial port's thread. Chunks are joined into one code, and as soon as the
        /// trimmed text has at least 3 characters it is sent on. Example: "12" arrives, which is
        /// too short and is kept; "34\r" then comes within a second, giving "1234", which goes to
        /// GetCard and clears the buffer.
        /// </summary>
        void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if ((DateTime.Now - _lastScanerRead).TotalSeconds > 1)
                {
                    barcodeString = "";
                }
                _lastScanerRead = DateTime.Now;
                // Reads only the bytes already buffered, so one scan can arrive over several
                // events.
                var bytes = new byte[serialPort.BytesToRead];
                serialPort.Read(bytes, 0, bytes.Length);
                // Encoding.Default is the system's ANSI code page here.
                string s = Encoding.Default.GetString(bytes);

                barcodeString += s;
                // Trailing CR, LF, tab and NUL are removed before the length check, so a lone
                // terminator never counts as a code.
                barcodeString = barcodeString.TrimEnd('\r', '\n', '\t', '\0');
                if (barcodeString.Length >= 3)
                {
                    GetCard(barcodeString);
                    barcodeString = "";
                }
            }
            catch (Exception ex)
            {
                // Errors are appended to 1.txt in the current directory and the read is dropped.
                File.AppendAllText("1.txt", ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine + ex.InnerException?.Message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Posts to the UI thread, because CardLabelProcess changes the frame and the timers. It
        /// always passes ApplyCard mode, whatever Params.CardReaderMode is.
        /// </summary>
        void GetCard(string card)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.CardLabelProcess(card, Readers.CardReaderModes.ApplyCard);
                }));
        }

        #region ЗАГРУЗКА ЛЕНТЫ НОВОСТЕЙ

        /// <summary> Загрузка и обработка ленты новостей
        /// </summary>
        private void LoadRss()
        {
            // Without a feed URL the thread ends at once and the news list stays empty.
            if (string.IsNullOrEmpty(Params.RssUrl))
            {
                return;
            }

            // Polls once per second for the life of the thread; failures are swallowed and retried
            // on the next pass.
            while (true)
            {
                //если лента новостей не отображается, то не грузим данные
                if (this._stopRssLoad == false)
                {
                    try
                    {
                        var rss = new global::SimpleRss.SimpleRss(Params.RssUrl);
                        List<global::SimpleRss.RssItem> loadedNewsList = rss.GetData();
                        // Results are thrown away if the main page was left during the download.
                        if (this._stopRssLoad)
                        {
                            continue;
                        }

                        lock (this.NewsList)
                        {
                            if (loadedNewsList != null)
                            {
                                // The list is replaced only when the newest loaded item is newer
                                // than the newest shown one. Example: shown newest 10:00, loaded
                                // newest 10:05, so the list is replaced and NeedToUpdateNews
                                // becomes true; if the loaded newest were 10:00, nothing changes.
                                DateTime loadedLastItem =
                                    loadedNewsList.Count > 0
                                        ? loadedNewsList.Max(l => l.DateCreated)
                                        : DateTime.MinValue;
                                DateTime displayedLastItem = this.NewsList?.Count > 0 ? this.NewsList.Max(l => l.DateCreated) : DateTime.MinValue;
                                if (loadedLastItem > displayedLastItem)
                                {
                                    this.NeedToUpdateNews = true;
                                    this.NewsList.Clear();
                                    this.NewsList.AddRange(loadedNewsList);
                                    lock (this._lockObj)
                                    {
                                        this.CurrentRssItem = null;
                                    }
                                }
                                else
                                {
                                    // Any poll without newer items clears the flag, even if an
                                    // earlier update has not been shown yet.
                                    this.NeedToUpdateNews = false;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                }

                Thread.Sleep(1000);
            }
        }
        #endregion

        #region РЕЖИМ КАРТЫ ПОЛЬЗОВАТЕЛЯ

        /// <summary> Установка режима обработки карты пользователя и текста подсказки
        /// </summary>
        private void SetCardMode(UserCardModes mode)
        {
            // On any other page the call does nothing, and the mode is not stored either.
            if (this.frame.Content is PageWaitingForUserCard == false)
            {
                return;
            }

            PageWaitingForUserCard curPage = (PageWaitingForUserCard)this.frame.Content;
            // The prompt is chosen in order: campus card, two readers, barcode "scancode" reader,
            // apply mode, and otherwise insert mode. Without a card reader, an RFID prompt is
            // shown.
            if (mode == UserCardModes.None)
            {
                curPage.txtApplyCard.Foreground = Brushes.White;
                if (Params.UseCardReader)
                {
                    if (Params.IsCampus)
                    {
                        // Plain text, not a resource reference, so this prompt does not change
                        // when the language is switched.
                        curPage.txtApplyCard.Text = "Вставьте кампусную карту";
                    }
                    else if (Params.TwoCardReaders)
                    {
                        curPage.txtApplyCard.SetResourceReference(
                            TextBlock.TextProperty,
                            Params.CardReaderMode == Readers.CardReaderModes.ApplyCard
                                ? "TwoCards"
                                : "TwoCardsApply");
                    }
                    else if (Params.CardReaderName.ToLower() == "scancode")
                    {
                        curPage.txtApplyCard.Text = "Отсканируйте штрих-код читательского билета";
                    }
                    else if (Params.CardReaderMode == Readers.CardReaderModes.ApplyCard)
                    {
                        curPage.txtApplyCard.SetResourceReference(TextBlock.TextProperty, "ApplyUserCard");
                    }
                    else
                    {
                        curPage.txtApplyCard.SetResourceReference(TextBlock.TextProperty, "InsertUserCard");
                    }
                }
                else
                {
                    curPage.txtApplyCard.SetResourceReference(TextBlock.TextProperty, "ApplyUserCardRfid");
                }
            }
            else
            {
                // An unknown card turns the prompt red and shows the UnknownCard resource until
                // the mode is set back to None.
                curPage.txtApplyCard.Foreground = Brushes.Red;
                curPage.txtApplyCard.SetResourceReference(TextBlock.TextProperty, "UnknownCard");
            }

            this._cardMode = mode;
        }
        #endregion

        #region КОНФИГИ

        /// <summary>
        /// Создание вотчера для отслеживания изменений в файлах настроек
        /// </summary>
        private void SetConfigWatcher()
        {
            // Watches only config.ini in the current directory, and only for last-write changes.
            this.watcher = new FileSystemWatcher(Environment.CurrentDirectory) { NotifyFilter = NotifyFilters.LastWrite, Filter = "config.ini" };
            // Changed comes on a pool thread; resources, timers and Params are changed on the UI
            // thread, in the order the events came.
            this.watcher.Changed += (s, e) => this.Dispatcher.BeginInvoke(new Action(() => this.Watcher_Changed(s, e)));
            this.watcher.EnableRaisingEvents = true;
        }


        /// <summary>
        /// Replaces the brush and color resources from Params; any failure is ignored and the
        /// earlier values stay.
        /// </summary>
        private void SetUiStyle()
        {
            try
            {
                Application.Current.Resources["btnBrush"] = new SolidColorBrush(Params.BtnColor);
                Application.Current.Resources["btnPressedBrush"] = new SolidColorBrush(Params.BtnPressedColor);
                Application.Current.Resources["backgroundStartColor"] = Params.BackgroundStartColor;
                Application.Current.Resources["backgroundEndColor"] = Params.BackgroundEndColor;
                Application.Current.Resources["fontColor"] = new SolidColorBrush(Params.FontColor);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Перезагрузка конфига. Этот метод вызывается 2 раза, в первое срабатывние перезагружаем, 2-е блокируем
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Only reloads on the first event of each pair. If a save raises a single event, the
            // phase shifts and the next save's first event is skipped.
            if (this.needReload)
            {
                Params.LoadValues();
                this.SetUiStyle();

                // Only the session expiry interval is refreshed; TmrCardLabel keeps the
                // ReadInterval it got in SetTimers.
                this.TmrCardExpired.Interval = TimeSpan.FromSeconds(Params.CardExpired);
            }

            this.needReload = !this.needReload;
        }
        #endregion

        #region ПОДСВЕТКА

        /// <summary>
        /// Native call into VPLight.dll; the LightColors value is passed as its integer.
        /// </summary>
        [DllImport("VPLight.dll", EntryPoint = "SetLightColor")]
        private static extern int SetLightColor(int aColorId);

        /// <summary> Установка цвета включения подсветки
        /// </summary>
        /// <param name="color"></param>
        public void SetColor(LightColors color)
        {
            // With backlight disabled in Params, no native call is made.
            if (!Params.AllowBacklight)
            {
                return;
            }

            SetLightColor((int)color);
        }

        #endregion

        #region ТАЙМЕРЫ

        /// <summary>
        /// Restarts the session expiry countdown. In ApplyCard mode sessions are not timed out
        /// here, so nothing is restarted.
        /// </summary>
        public void UpdateUserSession()
        {
            if (Params.CardReaderMode == Readers.CardReaderModes.ApplyCard)
            {
                return;
            }

            this.TmrCardExpired.Stop();
            this.TmrCardExpired.Start();

        }

        /// <summary> Установка таймеров
        /// </summary>
        private void SetTimers()
        {
            // Clock, once per second.
            var tmrShowTime = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            tmrShowTime.Tick += this.TmrShowTime_Tick;
            tmrShowTime.Start();

            // Device and database status, every 5 seconds.
            var tmrShowStatuses = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            tmrShowStatuses.Tick += this.TmrShowStatuses_Tick;
            tmrShowStatuses.Start();

            //выполняет роль пульса. записывает в таблицу станций время с текущей датой. если это время слишком старое, то значит неисправность - станция выключена
            var tmrSendPulse = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            tmrSendPulse.Tick += this.TmrSendPulse_Tick;

            this.TmrSendPulse_Tick(null, null);
            tmrSendPulse.Start();

            // Writes error events for failed devices once a minute, using the flags set by the 5
            // second status check.
            var tmrCheckRfidAndPrinter = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            tmrCheckRfidAndPrinter.Tick += this.TmrCheckRfidAndPrinter_Tick;
            tmrCheckRfidAndPrinter.Start();

            // Card polling and session expiry are set up but not started here.
            this.TmrCardLabel.Interval = TimeSpan.FromMilliseconds(Params.ReadInterval);
            this.TmrCardLabel.Tick += this.TmrCardLabel_Tick;

            this.TmrCardExpired.Interval = TimeSpan.FromSeconds(Params.CardExpired);
            this.TmrCardExpired.Tick += this.TmrCardExpired_Tick;

            // Reconnect timer; SetAbisErrorConnect starts it.
            this._tmrAbisConnect.Interval = TimeSpan.FromSeconds(5);
            this._tmrAbisConnect.Tick += this.TmrAbisConnect_Tick;

            // Checks once a minute whether the current banner has passed its finish date.
            this.tmrCheckIsBannerExpired.Tick += TmrCheckIsBannerExpired_Tick;
            tmrCheckIsBannerExpired.Start();
        }

        /// <summary>
        /// Clears an expired banner and asks PageMain, if it is shown, to redraw the banner area.
        /// </summary>
        private void TmrCheckIsBannerExpired_Tick(object sender, EventArgs e)
        {
            if (CurrentBanner == null)
            {
                return;
            }
            if (CurrentBanner?.FinishDate != null && CurrentBanner.FinishDate < DateTime.Now)
            {
                this.CurrentBanner = null;
                (frame.Content as PageMain)?.SetBanner();
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the main Abis is tried first and the second one
        /// only if enabled and the main one failed. Any success stops the timer.
        /// </summary>
        private void TmrAbisConnect_Tick(object sender, EventArgs e)
        {
            if (BookOperations.Reconnect(DbType.DbMain) || Params.IsUseSecondAbis && BookOperations.Reconnect(DbType.DbSecond))
            {
                this._tmrAbisConnect.Stop();
                if (Params.WorkIfNotAbisConnection)
                {
                    // Offline returns and takes are replayed only when offline work is allowed and
                    // at least one of them exists.
                    if (OfflineReturnedBooks.Count > 0 || OfflineTakes.Count > 0)
                    {
                        off_worker = new OfflineWorker();
                        off_worker.Start(OfflineReturnedBooks, OfflineTakes);
                    }
                }
                imgIrbis.Source = ImgIrbisOk;
                NotAbisConnect = false;
                // The user buttons are enabled again and the session closed only when the main
                // page is shown; otherwise the method returns after the icon and flag update.
                var page = this.frame.Content as PageMain;
                if (page == null)
                {
                    return;
                }

                page.btnUserCabinet.IsEnabled = true;
                page.btnReturn.IsEnabled = true;
                this.CloseUserSession();
            }
        }

        /// <summary> Отправка пульса. Станция говорит, что она работает.
        /// </summary>
        private void TmrSendPulse_Tick(object sender, EventArgs e)
        {
            // The null-conditional call covers the call SetTimers makes before TelriRiaDb exists.
            TelriRiaDb?.SetStationOnline();
        }

        /// <summary> Проверка состояния АБИС
        /// </summary>
        private void TmrShowStatuses_Tick(object sender, EventArgs e)
        {
            try
            {
                // The RFID reader counts as working when neither take nor return mode is used;
                // otherwise the reader's connection decides.
                this._isRfidOk = !Params.UseTakeMode && !Params.UseReturnMode || App.Reader.IsConnected();
                // With a card reader configured, it counts as working for a single scancode
                // reader, for the serial scanner, or when it is connected. Without one, it mirrors
                // the RFID reader.
                this._isCardReaderOk = Params.UseCardReader
                    ? Params.CardReaderName.ToLower() == "scancode" && !Params.TwoCardReaders || Params.UseCardScanner || App.CardReader.IsConnected()
                    : this._isRfidOk;

                // A check that is turned off counts as connected.
                var isMainConnected = !Params.CheckDbConnection || BookOperations.db.IsDbOk;
                var isSecondConnected = !Params.IsUseSecondAbis || BookOperations.db2.IsDbOk;
                var isAllConnetced = isMainConnected && isSecondConnected;

                this.imgIrbis.Source = isAllConnetced ? ImgIrbisOk : ImgIrbisBad;

                this.imgReader.Source = this._isRfidOk ? ImgRfidOk : ImgRfidBad;
                this.imgCardReader.Source = this._isCardReaderOk ? ImgCardOk : ImgCardBad;
                this.imgPrinter.Source = PrinterCheck.Status == PrinterCheck.PrinterState.Ok ? ImgPrinterOk : ImgPrinterBad;
                // An empty IdDataSource counts as a working database.
                this.imgSqlDb.Source = Params.IdDataSource == "" || TelriRiaDb.IsDbOpened ? ImgDbOk : ImgDbBad;

                // While the reconnect timer runs, a failed check does nothing further, so one
                // outage is not handled again every 5 seconds.
                if (isAllConnetced == false && this._tmrAbisConnect.IsEnabled == false)
                {
                    this.SetAbisErrorConnect(isMainConnected, isSecondConnected);
                }

            }
            catch(Exception ex)
            {
                // Any exception only skips this round of status updates.
                ex.Message.ToString();
            }
        }

        /// <summary>
        /// Records one error event per failed Abis. The station is blocked only when the main Abis
        /// failed and either no second Abis is used or it failed too. Example: main down and second
        /// up with second enabled gives an error event only, and the station stays usable.
        /// </summary>
        private void SetAbisErrorConnect(bool isMainOk, bool isSecondOk)
        {
            if (!isMainOk)
            {
                //Если не удалось подключиться к Абису
                //Пишем в БД о проблеме
                TelriRiaDb.SaveErrorEvent(ErrorEvents.ConnectToAbisError, "");
            }

            if (!isSecondOk)
            {
                //Если не удалось подключиться ко второму Абису, то пишем в БД о проблеме
                TelriRiaDb.SaveErrorEvent(ErrorEvents.ConnectToAbisError, "VIRTUA CONNECT ERROR");
            }

            if (!isMainOk)
            {
                if ((Params.IsUseSecondAbis && !isSecondOk) || !Params.IsUseSecondAbis)
                {
                    //Если не удалось подключиться ни к 1му, ни ко 2му Абису, то блокируем пользовательские станции
                    NotAbisConnect = true;

                    //И стартуем таймер на 5 секунд для повторных попыток подключения
                    this.frame.Content = MainPage;
                    // Sends the frame back to the main page, starts the 5 second reconnect timer
                    // and turns the backlight red.
                    this._tmrAbisConnect.Start();
                    this.SetColor(LightColors.Red);

                    // Any replay of offline data in progress is stopped while Abis is unreachable.
                    if (off_worker != null)
                    {
                        off_worker.Stop();
                    }
                }
            }
        }


        /// <summary> Проверка состояния ридера и принтера
        /// </summary>
        private void TmrCheckRfidAndPrinter_Tick(object sender, EventArgs e)
        {
            // Errors here are swallowed so a failed database write does not stop the timer.
            try
            {
                PrinterCheck.PrinterState printerState = PrinterCheck.Status;
                if (printerState != PrinterCheck.PrinterState.Ok)
                {
                    // Out of paper gets its own event type; every other non-OK printer state
                    // becomes a general printer error with the state's description.
                    TelriRiaDb.SaveErrorEvent(printerState == PrinterCheck.PrinterState.OutOfPaper ? ErrorEvents.PrinterPageError : ErrorEvents.PrinterError, EnumHelper.GetDescription(printerState));
                }

                if (!this._isRfidOk)
                {
                    TelriRiaDb.SaveErrorEvent(ErrorEvents.RfidError, "RfidConnectFail");
                }

                if (!this._isCardReaderOk)
                {
                    TelriRiaDb.SaveErrorEvent(ErrorEvents.RfidError, "CardReaderConnectFail");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ends a timed-out session by passing an empty label to CardLabelProcess; ApplyCard and
        /// contactless modes are skipped. The timer is stopped first, so it fires once per session.
        /// </summary>
        private async void TmrCardExpired_Tick(object sender, EventArgs e)
        {
            if (Params.CardReaderMode == Readers.CardReaderModes.ApplyCard || Params.WorkMode == WorkMode.Contactless)
            {
                return;
            }

            this.TmrCardExpired.Stop();
            await this.CardLabelProcess("", Params.CardReaderMode);            
        }


        /// <summary>
        /// Reverses the order of two-character groups, for example "A1B2C3" becomes "C3B2A1": i=3
        /// takes "C3", i=2 takes "B2", i=1 takes "A1". An empty or odd-length input is returned
        /// unchanged.
        /// </summary>
        string InverseCard(string uid)
        {
            string str = "";
            if (string.IsNullOrEmpty(uid) || uid.Length % 2 != 0)
            { return uid; }
            for (int i = uid.Length / 2; i > 0; i--)
            {
                str += uid.Substring(i * 2 - 2, 2);
            }
            return str;
        }

        /// <summary> Определение метки пользователя
        /// </summary>
        private async void TmrCardLabel_Tick(object sender, EventArgs e)
        {
            // The serial scanner replaces polling unless both sources are enabled.
            if (Params.UseCardScanner && !Params.RfidAndComScannerCard)
            {
                return;
            }

            // In ApplyCard mode new cards are taken only while the waiting page is shown.
            if (this.frame.Content is PageWaitingForUserCard == false && Params.CardReaderMode == Readers.CardReaderModes.ApplyCard)
            {
                //предыдущий пользователь еще не открыт
                //таймер не стоит останавливать, потому что следующий считыватель карт может еще работать
                return;
            }


            try
            {
                string tagText = "";
                // Keys are card serial numbers; a value can be null when the card's data was not
                // read.
                Dictionary<string, RfidStation.Utils.Rfid.DmData> tags = App.CardReader.GetSnDms();

                if (ProcessAccessCards(tags))
                {
                    return;
                }

                // Empty polls one to three only count up. From the fourth on, each empty poll
                // calls CardLabelProcess with an empty label, because the counter is reset only
                // when a non-empty label is processed.
                if (tags.Count == 0)
                {
                    if (this.cardDontReadTryCount < 3)
                    {
                        this.cardDontReadTryCount++;
                        return;                        
                    }
                    await this.CardLabelProcess(tagText, Params.CardReaderMode);
                    return;
                }

                this.cardDontReadTryCount = 0;

                // The current user's card still lying on the reader keeps the session as it is.
                if (!string.IsNullOrEmpty(App.CurrentUser.CardUid) && tags.Any(c => c.Key == App.CurrentUser.CardUid))
                {
                    return;
                }

                foreach (var item in tags)
                {
                    // Cards without data and user cards are tried; the serial is used when there
                    // is no data, otherwise the primary id. Any other card type is ignored.
                    if (item.Value == null || item.Value.CardType == RfidStation.Utils.Rfid.DmCardType.UserCard)
                    {
                        tagText = item.Value == null ? item.Key : item.Value.PrimaryId;
                        if (Params.InverseUserCode)
                        {
                            tagText = InverseCard(tagText.Trim());
                        }
                        // Stops at the first label that opens a session.
                        if (await this.CardLabelProcess(tagText.Trim(), Params.CardReaderMode))
                        {
                            break;
                        }
                    }
                }

                return;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when any tag matches an access card; the caller then skips user handling
        /// for this poll, even if the mode dialog was cancelled.
        /// </summary>
        private bool ProcessAccessCards(Dictionary<string, RfidStation.Utils.Rfid.DmData> tags)
        {
            var found = false;
            // An empty access card list returns false at once, before polling is paused.
            if (Params.AccessCards?.Length == 0)
            {
                return found;
            }

            try
            {
                // Polling is paused during the modal dialog. The finally block restarts it, even
                // if it was stopped before this call.
                TmrCardLabel.Stop();
                foreach (var tag in tags)
                {
                    if (Params.AccessCards.Contains(tag.Value?.PrimaryId ?? tag.Key))
                    {
                        found = true;
                        var changeModeWindow = new ChangeModeWindow();
                        // The work mode changes only on a confirmed dialog with a different mode,
                        // and the method returns after the first change.
                        if (changeModeWindow.ShowDialog() == true && changeModeWindow.SelectedMode != Params.WorkMode)
                        {
                            App.ChangeWorkMode(changeModeWindow.SelectedMode);
                            return found;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                TmrCardLabel.Start();
            }

            return found;
        }
        #endregion
        #region END_USER_SESSION

        /// <summary> Закрытие сессии пользователя и очищение всех данных в памяти
        /// </summary>
        public void CloseUserSession()
        {
            // An empty Id means no user is signed in. In that case only the reset at the end runs.
            if (App.CurrentUser.Id != string.Empty)
            {
                App.CurrentUser.Lang = this.CurrentLang;
                App.CurrentUser.FontType = this.CurrentFont;
                // The user's font, language and two token fields are saved into the cached Users
                // entry, or the user is added to the cache.
                var us = this.Users.FirstOrDefault(u => u.Id == App.CurrentUser.Id);
                if (us != null)
                {
                    us.VkToken = App.CurrentUser.VkToken;
                    us.FbToken = App.CurrentUser.FbToken;
                    us.Lang = App.CurrentUser.Lang;
                    us.FontType = App.CurrentUser.FontType;
                }
                else
                {
                    this.Users.Add(App.CurrentUser);
                }
                
                // The same settings are written to the database, followed by a logout statistic.
                TelriRiaDb.UpdateUser(
                    App.CurrentUser.Id,
                    (int)this.CurrentLang,
                    (int)this.CurrentFont,
                    App.CurrentUser.VkToken,
                    App.CurrentUser.FbToken,
                    App.CurrentUser.Category);

                TelriRiaDb.SaveStat(
                    StatEvents.VisitorLogOut,
                    App.CurrentUser.Id,
                    0);

                //вернули настройки шрифта и языка
                this.App_ResourceChanged(
                    FontTypes.Normal,
                    Params.StartLang);
            }

            // Always runs: the current user is replaced by an empty one, the backlight goes back
            // to blue and the app-wide tokens are cleared.
            App.CurrentUser = new User();
            this.SetColor(LightColors.Blue);
            App.VkToken = null;
            App.FbToken = null;
        }
        #endregion

        #region CARD_LABEL_PROCESS

        /// <summary>
        /// Соответствие меток карт идентификаторам пользователей, чтобы не делать для одной и той же карты несколько запросов
        /// </summary>
        Dictionary<string, string> userCards = new Dictionary<string, string>();

        /// <summary>
        /// Returns true only when a user session was opened. An empty label closes the session,
        /// except on the waiting page, where it only resets the card mode. A label equal to the
        /// current user's card does nothing and returns false.
        /// </summary>
        public async Task<bool> CardLabelProcess(
            string userlabel,
            Readers.CardReaderModes mode)
        {
            var result = false;
            string userId = userlabel;
            try
            {

                // An empty label means the card was removed or the session expired.
                if (userlabel == "")
                {
                    this.UserCardMode = UserCardModes.None;

                    if (this.frame.Content is PageWaitingForUserCard)
                    {
                        return false;
                    }

                    this.CloseUserSession();

                    this.TmrCardExpired.Stop();
                    this.TmrCardLabel.Stop();

                    // After a session closes, the frame goes back to the main page unless it is
                    // already there.
                    if (this.frame.Content is Pages.PageMain == false)
                    {
                        this.frame.Content = MainPage;
                    }

                    return false;
                }

                // Any non-empty label resets the empty-poll counter used by TmrCardLabel_Tick.
                this.cardDontReadTryCount = 0;
                //обновили сессию
                //если здесь метка не определена, что будет на странице "Открытие"
                if (this.frame.Content is PageWaitingForUserCard && mode == Readers.CardReaderModes.ApplyCard)
                {
                    // On the waiting page in ApplyCard mode, each read restarts the expiry
                    // countdown.
                    this.TmrCardExpired.Stop();
                    this.TmrCardExpired.Start();
                }

                if (userlabel != App.CurrentUser.CardUid)
                {
                    string userName = "";
                    string pinCode = "";
                    string category = "";
                    string email = "";
                    bool hasOverdueBooks = false;
                    // Label-to-id results are cached in userCards, and the database query runs on
                    // the thread pool. An empty id marks the card as unknown and is not cached, so
                    // the next read queries again.
                    if (Params.NeedUserCardUpdate)
                    {
                        if (userCards.ContainsKey(userlabel))
                        {
                            userId = userCards[userlabel];
                        }
                        else
                        {
                            userId = await Task<string>.Factory.StartNew(() => this.UserDb.GetUserId(userlabel));                            
                        }
                        if (string.IsNullOrEmpty(userId))
                        {
                            this.UserCardMode = UserCardModes.UnknownCard;
                            return false;
                        }
                        else
                        {
                            userCards[userlabel] = userId;
                        }
                    }

                    BriviRix.UserDebt debt = new BriviRix.UserDebt();
                    var type = DbType.DbMain;
                    // With PIN codes on, the PIN window supplies the name and details; a cancel
                    // returns false and leaves the current session as it is.
                    if (Params.UsePinCode)
                    {
                        //Окно с вводом пинкода, на выходе имена
                        if (!this.ShowPinWindow(userId, out userName, out email, out category, out debt, out hasOverdueBooks, out type))
                        {
                            return false;
                        }
                    }

                    // The previous session is closed before the new one is filled in.
                    this.CloseUserSession();
                    // After a right PIN the card is the session's at once, so the card reading
                    // that resumes during the awaits below does not open a second PIN window.
                    if (Params.UsePinCode)
                    {
                        App.CurrentUser.CardUid = userlabel;
                    }
                    bool isPinOk = false;
                    // Without a PIN, the name comes from BookOperations with an empty PIN; a name
                    // returned by the PIN window is used as it is.
                    if (userName == "")
                    {
                        userName = BookOperations.GetUserName(userId, pinCode, out isPinOk, out category, out debt, out email, out hasOverdueBooks, out type);
                    }

                    // A non-blank name is what counts as a successful sign-in; a blank one marks
                    // the card as unknown.
                    if (!string.IsNullOrWhiteSpace(userName))
                    {
                        this.UserCardMode = UserCardModes.None;
                        this.SetColor(LightColors.Green);
                        result = true;
                        //GetUsers вызываем до того, как создаем нового пользователя, иначе мы его добавим, а потом обновим на текущий момент Users
                        //при этом он сохранит в себе userId, userName, category, email
                        var tmpUsers = await Task<List<User>>.Factory.StartNew(() => TelriRiaDb.GetUsers());
                        // The cache is replaced only if the fetched list is not shorter. Example:
                        // 40 cached users and 0 fetched keeps the 40.
                        if (tmpUsers != null && tmpUsers.Count >= this.Users.Count)//если на конец какого-то дня из-за проблем в базе не удалось прочитать пользователей
                        {
                            this.Users = tmpUsers;                            
                        }

                        App.CurrentUser.UserName = userName;
                        App.CurrentUser.Id = userId;
                        App.CurrentUser.Category = category;
                        App.CurrentUser.EMail = email;
                        App.CurrentUser.Debt = debt;
                        App.CurrentUser.CardUid = userlabel;
                        App.CurrentUser.HasOverdueBooks = hasOverdueBooks;
                        App.CurrentUser.DbType = type;
                        // The debt check runs on the thread pool, and only in debt mode.
                        if (Params.UseDebtMode)
                        {
                            App.CurrentUser.IsUserHaveDebts = await Task<bool>.Factory.StartNew(() => BookOperations.IsUserHaveDebts(App.CurrentUser.Id));
                        }

                        // A known user's stored font and language are applied. A new user is added
                        // to the cache and saved with the start language and normal font.
                        var u = this.Users?.FirstOrDefault(p => p.Id == userId);
                        if (u != null)
                        {
                            this.LoadUserSetting(u);
                        }

                        if (u == null)
                        {
                            this.Users.Add(App.CurrentUser);
                            TelriRiaDb.UpdateUser(
                                App.CurrentUser.Id, Convert.ToInt32(Params.StartLang), Convert.ToInt32(FontTypes.Normal), "", "", App.CurrentUser.Category);
                        }

                        TelriRiaDb.SaveStat(
                            StatEvents.VisitorLogIn,
                            App.CurrentUser.Id,
                            0);
                        
                        if (!string.IsNullOrEmpty(App.CurrentUser.Id))
                        {
                            // With two readers in ApplyCard mode, polling stops while the cabinet
                            // is open.
                            if (mode == Readers.CardReaderModes.ApplyCard && Params.TwoCardReaders)
                            {
                                this.TmrCardLabel.Stop();
                            }
                            this.frame.Content = new PageUserCabinet(this);
                        }
                    }
                    else
                    {
                        this.UserCardMode = UserCardModes.UnknownCard;
                    }
                }

            }
            catch(Exception ex)
            {
                // Errors are appended to log.txt. The return value keeps whatever was set before
                // the failure, so it can be true if the failure came after a successful sign-in.
                File.AppendAllText("log.txt", ex.Message + Environment.NewLine +  ex.InnerException?.Message + Environment.NewLine + ex.InnerException?.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Окно, для ввода пинкода
        /// </summary>
        /// <returns></returns>
        private bool ShowPinWindow(string userId, out string userName, out string email, out string category,
            out BriviRix.UserDebt debt, out bool hasOverdueBooks, out DbType type)
        {
            // Outside the waiting page no dialog is shown; the method returns false with empty out
            // values.
            var curPage = this.frame.Content as PageWaitingForUserCard;
            if (curPage == null)
            {
                userName = null;
                email = null;
                category = null;
                debt = null;
                hasOverdueBooks = false;
                type = DbType.DbMain;
                return false;
            }

            // The page's timer and card reading are paused and the window dimmed for the whole
            // modal PIN dialog, so the same card cannot open a second one.
            var isCardLabelOn = this.TmrCardLabel.IsEnabled;
            curPage.Dt.Stop();
            this.TmrCardLabel.Stop();
            var pg = new WindowPin(userId);
            this.brdSplash.Visibility = Visibility.Visible;
            pg.ShowDialog();
            var dialogResult = pg.DialogResult;

            this.brdSplash.Visibility = Visibility.Hidden;
            curPage.Dt.Start();
            // Card polling is put back to the state it had before the dialog, not simply started.
            this.TmrCardLabel.IsEnabled = isCardLabelOn;
            userName = pg.UserName;
            category = pg.Category;
            email = pg.EMail;
            debt = pg.Debt;
            hasOverdueBooks = pg.HasOverdueBooks;
            type = pg.DbType;
            // A dialog closed without a result counts as cancelled; the out values are copied from
            // the window either way.
            return dialogResult != null && dialogResult.Value;
        }

        /// <summary>
        /// Copies the stored settings into the current user, then selects the matching font and
        /// language buttons, which also sets CurrentFont and CurrentLang.
        /// </summary>
        private void LoadUserSetting(User user)
        {
            App.CurrentUser.FontType = user.FontType;
            App.CurrentUser.Lang = user.Lang;
            App.CurrentUser.FbToken = user.FbToken;
            App.CurrentUser.VkToken = user.VkToken;
            App.CurrentUser.SqlId = user.SqlId;
            this.App_ResourceChanged(user.FontType, user.Lang);
        }
        #endregion

        #region ОБРАБОТЧИКИ СОБЫТИЙ

        /// <summary> Выводит текущее время
        /// </summary>
        private void TmrShowTime_Tick(object sender, EventArgs e)
        {
            // 24-hour clock without seconds.
            this.lblTime.Content = DateTime.Now.ToString("HH:mm");
        }

        /// <summary> Изменение типа шрифта
        /// </summary>
        private void BtnFont_Click(object sender, RoutedEventArgs e)
        {
            // TabIndex 0, 1 and 2 select the small, normal and big style. Any other index applies
            // no style here, but SelectFontButton still applies one by the button's name.
            switch (((Control)sender).TabIndex)
            {
                case 0:
                    App.ApplyStyle("", "Small");
                    break;
                case 1:
                    App.ApplyStyle("", "Normal");
                    break;
                case 2:
                    App.ApplyStyle("", "Big");
                    break;
            }

            this.SelectFontButton((FontButton)sender);
        }

        private void LangButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is LangButton))
            {
                return;
            }

            this.SelectLangButton((LangButton)sender);
        }

        #endregion

        #region CONTROLS STATUS FUNCTIONS

        /// <summary> Переключение кнопок языка
        /// </summary>
        private void SelectLangButton(LangButton btn)
        {
            // Clears every language button in grdLangs, selects the given one, and uses its Name
            // both as the style key and as the Languages value. Names come from LoadLangs, where
            // they already parsed as Languages.
            foreach (var child in this.grdLangs.Children)
            {
                if (child is LangButton)
                {
                    (child as LangButton).IsSelect = false;
                }
            }

            btn.IsSelect = true;

            App.ApplyStyle(btn.Name, "");

            this.CurrentLang = (Languages)Enum.Parse(typeof(Languages), btn.Name);
        }

        /// <summary> Переключение кнопок шрифта
        /// </summary>
        private void SelectFontButton(FontButton btn)
        {
            foreach (var child in this.grdFonts.Children)
            {
                if (child is FontButton)
                {
                    (child as FontButton).IsToggle = false;
                }
            }
            btn.IsToggle = true;

            // Button names map to font types; an unknown name keeps the previous CurrentFont,
            // which is then applied again.
            switch (btn.Name)
            {
                case "btnSmallFont":
                    this.CurrentFont = FontTypes.Small;
                    break;
                case "btnFont":
                    this.CurrentFont = FontTypes.Normal;
                    break;
                case "btnBigFont":
                    this.CurrentFont = FontTypes.Big;
                    break;
            }
            App.ApplyStyle("", this.CurrentFont.ToString());
        }

        /// <summary>
        /// Selects the buttons for the given font and language. The language must have a button in
        /// _langButtons, since the dictionary is indexed directly.
        /// </summary>
        private void App_ResourceChanged(FontTypes font, Languages lang)
        {
            switch (font)
            {
                case FontTypes.Big:
                    this.SelectFontButton(this.btnBigFont);
                    break;
                case FontTypes.Normal:
                    this.SelectFontButton(this.btnFont);
                    break;
                case FontTypes.Small:
                    this.SelectFontButton(this.btnSmallFont);
                    break;
            }

            this.SelectLangButton(this._langButtons[lang]);
        }
        #endregion

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Saves the global config, disconnects the book database, stops the news thread
                // and ends the whole process. Any failure is swallowed.
                if (Params.UseGlobalConfig)
                {
                    GlobalConfig.SaveData();
                }

                BookOperations.Disconnect();

                this._newsUpdater.Abort();
                Environment.Exit(0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Russian gets the Russian help window and every other language the English one; the
        /// splash stays visible while the modal window is open.
        /// </summary>
        private void Viewbox_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.brdSplash.Visibility = Visibility.Visible;
            Window win;
            if (this.CurrentLang == Languages.Ru)
            {
                win = new WindowHelp();
            }
            else
            {
                win = new WindowHelpEng();
            }

            win.ShowDialog();
            this.brdSplash.Visibility = Visibility.Hidden;
        }

        #region ЗАГРУЗКА ЛОГОТИПА

        private void LoadLogo()
        {
            // Logo.xaml, read from the current directory, is parsed as XAML with the standard WPF
            // namespaces, and its root must be a Canvas. On any failure, Logo.png is used if it
            // exists.
            if (File.Exists("Logo.xaml"))
            {
                try
                {
                    using var fs = new FileStream("Logo.xaml", FileMode.Open);
                    var context = new ParserContext();
                    context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                    context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
                    var canvas = (Canvas)XamlReader.Load(fs, context);
                    this.vbLogo.Child = canvas;
                    return;
                }
                catch
                {
                }
            }

            if (File.Exists("Logo.png"))
            {
                this.imgLogo.Source = BitmapFrame.Create(new Uri("Logo.png", UriKind.RelativeOrAbsolute));
            }
        }

        #endregion

        #region BackgroundInterface

        private void LoadBackImage()
        {
            // Unlike the logo, the background image is looked up next to the executable, not in
            // the current directory.
            var fullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "background.png");
            if (File.Exists(fullPath))
            {
                try
                {
                    this.grdMain.Background = new ImageBrush
                        {
                            ImageSource = BitmapFrame.Create(new Uri(fullPath, UriKind.RelativeOrAbsolute))
                        };

                }
                catch
                {
                }
            }
        }

        #endregion

        /// <summary>
        /// Collects keystrokes from a keyboard-emulating barcode scanner, but only for the scancode
        /// reader and only on the waiting page or the contactless page.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (Params.CardReaderName.ToLower() != "scancode"
                || !(this.frame.Content is PageWaitingForUserCard || this.frame.Content is WaitBookContactless))
            {
                return;
            }

            // Shift presses are skipped, so only the shifted key's code is taken.
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                return;
            }

            // The virtual key code is used as the character: letters come out uppercase, and
            // digits as themselves. Virtual key 189 is mapped to '-'.
            var symbol = (char)KeyInterop.VirtualKeyFromKey(e.Key);
            if (symbol == 189)
            {
                symbol = '-';
            }

            this.ReadedLabel += symbol.ToString();
            this.LastReadKey = DateTime.Now;
        }


        #region ЗАГРУЗКА ЯЗЫКОВ

        /// <summary>
        /// Загрузка доступных языков и создание кнопок
        /// </summary>
        private void LoadLangs()
        {
            // Buttons start at grid column 1. A language that does not parse, or whose Toggled and
            // Untoggled canvas resources are missing, is skipped, and a missing resource also
            // leaves an empty column behind.
            int i = 1;
            foreach (string lang in Params.Langs.Where(la => la != null))
            {
                try
                {
                    if (!Enum.TryParse(lang, out Languages enumLang))
                    {
                        continue;
                    }

                    //добавили еще одну колонку
                    var column = new ColumnDefinition();
                    this.grdLangs.ColumnDefinitions.Add(column);

                    //добавили кнопку
                    var btn = new LangButton
                              {
                                  Name = lang,
                                  ToggledImage = (Canvas)Application.Current.FindResource(lang + "Toggled"),
                                  UnToggledImage = (Canvas)Application.Current.FindResource(lang + "Untoggled")
                              };
                    btn.Click += this.LangButton_Click;

                    // A repeated language replaces the dictionary entry, but its extra button
                    // still goes on the grid.
                    this._langButtons[enumLang] = btn;

                    this.grdLangs.Children.Add(btn);
                    Grid.SetColumn(btn, i);
                    i++;
                }
                catch
                {
                }
            }
        }
        #endregion

        #region LOAD SQL ROWS

        private void ConfigCacheUpdated(Dictionary<string, string> data)
        {
            GlobalConfig.LoadParams(data);
        }

        /// <summary>
        /// The rows are written to config.ini first, then Params reloads its config values.
        /// </summary>
        private void ConfigUpdated(List<Config> data)
        {
            this.SaveConfigToFile(data);
            Params.LoadConfigValues();
        }

        /// <summary>
        /// Null means nothing was loaded, so the current banner stays. An empty list clears it.
        /// Otherwise the first banner is shown.
        /// </summary>
        private void BannersUpdated(List<Banner> data)
        {
            if (data == null)
            {
                return;
            }

            this.CurrentBanner = data.FirstOrDefault();
            (this.frame.Content as PageMain)?.SetBanner();
        }

        /// <summary>
        /// Each row is written under its section. An exception stops the remaining rows and is
        /// ignored.
        /// </summary>
        private void SaveConfigToFile(List<Config> data)
        {
            IniFile file = new IniFile("config.ini");
            try
            {
                foreach (var row in data)
                {
                    file.Write(row.KeyName, row.KeyValue, row.Section);
                }
            }
            catch
            {
            }
        }

        #endregion

        #region EVENT_PROP_CHANGED

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// On the UI thread, adds the returned book and restarts the animation by replacing
        /// grdAnim's content with a new AnimationBooks control.
        /// </summary>
        private void DbWorker_ReturnedBook(ShelfTagStore.ShelfTagInfo el)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (this.returnedBooks)
                {
                    this.returnedBooks.Add(el);
                }
                try
                {
                    this.grdAnim.Children.Clear();
                    var anim = new RfidStation.MyComponents.AnimationBooks();
                    this.grdAnim.Children.Add(anim);
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// Removes the first entry with the same DM; an unknown DM is ignored.
        /// </summary>
        private void Tagstore_Removed(ShelfTagStore.ShelfTagInfo el)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                for (var i = 0; i < this.shelfBooks.Count; i++)
                {
                    if (this.shelfBooks[i].DM == el.DM)
                    {
                        this.shelfBooks.RemoveAt(i);
                        break;
                    }
                }
            }));
        }

        /// <summary>
        /// Replaces the entry in place so the BindingList reports the change; a tag not yet in the
        /// list is not added.
        /// </summary>
        private void Tagstore_Updated(ShelfTagStore.ShelfTagInfo el)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                for (var i = 0; i < this.shelfBooks.Count; i++)
                {
                    if (this.shelfBooks[i].DM == el.DM)
                    {
                        this.shelfBooks[i] = el;
                        break;
                    }
                }
            }));
        }

        /// <summary>
        /// Only tags with a non-empty PName are shown, and a DM already in the list is not added
        /// again.
        /// </summary>
        private void Tagstore_Added(ShelfTagStore.ShelfTagInfo el)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (el.PName != null && el.PName.Length > 0)
                {
                    for (var i = 0; i < this.shelfBooks.Count; i++)
                    {
                        if (this.shelfBooks[i].DM == el.DM)
                        {
                            return;
                        }
                    }

                    this.shelfBooks.Add(el);
                }
            }));
        }

        /// <summary>
        /// The shelf database worker is stopped first. Each tag's take counter and last read time
        /// are then merged into the history, which is saved to a file.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Params.UseShelf)
            {
                try
                {
                    this.smartShelfWorker.DbWorker.Stop();

                    foreach (var tag in this.smartShelfWorker.Tagstore.GetTags())
                    {
                        // Counters are merged into the history by the tag's SN, the key ShelfTagInfo
                        // restores them by, then the whole history is written to App.TakesCountFileName.
                        if (App.TakesCountHistory?.Count(
                                x => x.BookId == tag.SN) > 0)
                        {
                            var curBookTakesInfo =
                                App.TakesCountHistory.FirstOrDefault(
                                    x =>
                                        x.BookId == tag.SN);
                            curBookTakesInfo.DateLastRead = tag.LastRead;
                            curBookTakesInfo.TakesCount = tag.CountTakes;
                        }
                        else
                        {
                            App.TakesCountHistory.Add(new SmartShelf.TakesInfo
                            {
                                BookId = tag.SN,
                                TakesCount = tag.CountTakes,
                                DateLastRead = tag.LastRead
                            });
                        }
                    }

                    // Any failure while merging or saving is swallowed, so closing still
                    // continues.
                    SmartShelf.ExtentionsMethods
                        .Serialize(App.TakesCountHistory, App.TakesCountFileName);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// On a portrait screen, the animation grid is moved to row 1, column 1.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var screenWidth = SystemParameters.PrimaryScreenWidth;
            var screenHeight = SystemParameters.PrimaryScreenHeight;

            if (screenWidth < screenHeight)
            {
                Grid.SetRow(this.grdAnim, 1);
                Grid.SetColumn(this.grdAnim, 1);
            }
        }

        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
        }

        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            e.ToString();
        }
    }
}
