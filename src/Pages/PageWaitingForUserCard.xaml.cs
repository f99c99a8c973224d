using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RfidStation.AdditionalWindows;
using static RfidStation.Readers;

namespace RfidStation.Pages
{
    /// <summary>
    /// Логика взаимодействия для PageWaitingForUserCard.xaml
    /// </summary>
    public partial class PageWaitingForUserCard : UserControl
    {
        private MainWindow parent;
        /// <summary>
        /// Page timeout: after CardExpired seconds with no card, returns to the main page.
        /// </summary>
        public DispatcherTimer Dt = new DispatcherTimer();
#pragma warning disable S1450
        private DispatcherTimer tmrReadScanCode = new DispatcherTimer();
#pragma warning restore S1450
        public PageWaitingForUserCard(MainWindow owner)
        {
            InitializeComponent();
            parent = owner;
            Dt.Interval = TimeSpan.FromSeconds(Params.CardExpired);
            Dt.Tick += Dt_Tick;
            Dt.Start();

            // Polls the text typed by the scanner every 100 ms; started only in scancode mode.
            tmrReadScanCode.Interval = TimeSpan.FromMilliseconds(100);
            tmrReadScanCode.Tick += tmrReadScanCode_Tick;

            LoadViewBox();
        }
        
        async void tmrReadScanCode_Tick(object sender, EventArgs e)
        {
            // Waits until no key has arrived for 500 ms, so a code still being typed is not read
            // half-finished; empty input is skipped.
            if ((((DateTime.Now - parent.LastReadKey).TotalHours < 1) && (DateTime.Now - parent.LastReadKey).TotalMilliseconds < 500) || 
                string.IsNullOrEmpty(parent.ReadedLabel)) return;

            // Strips spaces, tabs and line breaks the scanner sends, e.g. "12 34\r\n" becomes
            // "1234".
            var normalizedCode = parent.ReadedLabel.Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("\t", "");

            // код карты режима администратора
            if (Params.AccessCards.Contains(normalizedCode))
            {
                // Cleared before the dialog so the admin code is not processed again by the next
                // tick.
                parent.ReadedLabel = "";

                ShowSelectionModeWindow();

                return;
            }
             
            // Cleared before the await, so the ticks that come while the card is processed (and
            // a PIN window is open) do not take the same code again.
            parent.ReadedLabel = "";

            await parent.CardLabelProcess(normalizedCode, CardReaderModes.InsertCard);
        }

        /// <summary>
        /// выбора режима работы автомата
        /// </summary>
        private void ShowSelectionModeWindow()
        {
            // Both readers and the page timeout stop so no card is taken and the page is not left
            // while the mode dialog is open.
            tmrReadScanCode.Stop();
            parent.TmrCardLabel.Stop();
            Dt.Stop();
            var selectModeWindow = new ChangeModeWindow();
            // Cancel or choosing the current mode resumes reading and the timeout; a real change
            // hands over to App.ChangeWorkMode and leaves the timers stopped.
            if (selectModeWindow.ShowDialog() == true && selectModeWindow.SelectedMode != Params.WorkMode)
            {
                App.ChangeWorkMode(selectModeWindow.SelectedMode);
            }
            else
            {
                tmrReadScanCode.Start();
                Dt.Start();
                if (Params.TwoCardReaders)
                {
                    parent.TmrCardLabel.Start();
                }
            }
        }

        private void Dt_Tick(object sender, EventArgs e)
        {
            // Stopped first so the timeout fires only once.
            Dt.Stop();
            BtnBack_Click(null, null);
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (Params.UseCardScanner)
            {
                // The port is closed on leaving; a close error is ignored.
                try { parent.serialPort.Close(); }
                catch { }
            }

            parent.TmrCardLabel.Stop();
            parent.TmrCardExpired.Stop();
            
            // Goes back to the shared MainWindow.MainPage instance, not a new page.
            parent.frame.Content = MainWindow.MainPage;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //режим работы станции простой
            parent.UserCardMode = MainWindow.UserCardModes.None;

            // Compared case-insensitively; in scancode mode the card arrives as typed text read by
            // tmrReadScanCode.
            if (Params.CardReaderName.ToLower() == "scancode")
            {
                tmrReadScanCode.Start();
                //timer for scanner
                if (Params.TwoCardReaders || Params.ReadCardsByScanerAndRfid) parent.TmrCardLabel.Start();
            }
            else if (Params.UseCardScanner)
            {
                try
                {
                    if (parent.serialPort.IsOpen == false)
                        parent.serialPort?.Open();
                }
                catch (Exception ex)
                {
                    // An error opening the port is appended to 1.txt in the working directory; the
                    // page stays open.
                    System.IO.File.AppendAllText("1.txt", ex.Message+Environment.NewLine
                        +ex.StackTrace + Environment.NewLine
                        + ex.InnerException?.Message + Environment.NewLine
                        );
                }
                if (Params.RfidAndComScannerCard) parent.TmrCardLabel.Start();
            }
            else parent.TmrCardLabel.Start();

            // таймер для ховера карты (чтобы окно закрылось, если карта убрана из зоны видимости)            
            parent.TmrCardExpired.Start();
            
            // проигрывавние запроса на приложения карты
            if (!Params.UseCardReader) 
                App.PlaySound("ApplyCard");
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            //чтобы картинки не держались
            imgCard.Child = null;
            // Stops the local timers; parent timers are stopped in BtnBack_Click.
            tmrReadScanCode.Stop();
            Dt.Stop();            
        }

        #region Загрузка анимации

        /// <summary>
        /// метод для эффекта автоматического приложения карты
        /// </summary>
        private void LoadViewBox()
        {
            // App.WaitCanvas is one shared element and a WPF element can have only one parent, so
            // Page_Unloaded detaches it before another page can attach it.
            if (imgCard.Child == null)
                imgCard.Child = App.WaitCanvas;
        }

        #endregion
    }
}
