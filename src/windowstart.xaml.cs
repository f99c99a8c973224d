/*
 * Runs start-up checks for the card reader, the RFID reader and the database, and shows each
 * result as ready or not ready in a status label. The constructor runs all three checks once. On
 * load the license serial is read, the shelf serial is derived from it, and btnStart_Click is
 * called repeatedly so that a slow database connection can still succeed. The dialog closes with
 * true only when all three flags are set. A flag, once set, is never cleared, so a later failing
 * test does not undo an earlier success.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RfidStation
{
    /// <summary>
    /// Логика взаимодействия для WindowStart.xaml
    /// </summary>
    public partial class WindowStart
    {
        private bool _isBdOk;
        private bool _isCardReaderOk;
        private bool _isFirstConnect = true;
        private bool _isRfidOk;

        [DllImport("LicenseChecker.dll")]
        public static extern int IsLicenseValid(string APath = "");

        public WindowStart()
        {
            InitializeComponent();
            btnTestCardReader_Click(null, null);
            btnTestRFID_Click(null, null);
            btnTestBD_Click(null, null);
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public bool CanStart()
        {
            return _isBdOk && _isCardReaderOk && _isRfidOk;
        }

        private void btnTestCardReader_Click(object sender, RoutedEventArgs e)
        {
            bool ok;

            // No connection test is made when the single ScanCode card reader or a card scanner is
            // configured; in those cases the check passes outright.
            if (
                (Params.UseCardReader && Params.CardReaderName == "ScanCode" && 
                Params.TwoCardReaders == false) || Params.UseCardScanner)
            {
                ok = true;
            }
            else 
                ok = App.CardReader.IsConnected();

            if (ok)
            {
                lblStatusCardreader.Content = "ГОТОВО";
                lblStatusCardreader.Foreground = Brushes.Green;
                _isCardReaderOk = true;
            }
            else
            {
                lblStatusCardreader.Content = "НЕ ГОТОВО";
                lblStatusCardreader.Foreground = Brushes.Red;
            }
        }

        private void btnTestBD_Click(object sender, RoutedEventArgs e)
        {
            // On the first call only Reconnect(DbMain), or an already open second database when
            // one is in use, counts. Later calls first accept a main or second database that is
            // still open, and reconnect the main one only when neither is.
            if (((!_isFirstConnect) && ((BookOperations.IsDbOpened(DbType.DbMain)) || 
                (Params.IsUseSecondAbis && BookOperations.IsDbOpened(DbType.DbSecond))))
                || ((BookOperations.Reconnect(DbType.DbMain)) ||
                (Params.IsUseSecondAbis && BookOperations.IsDbOpened(DbType.DbSecond))))
            {
                lblStatusBD.Content = "ГОТОВО";
                lblStatusBD.Foreground = Brushes.Green;
                _isBdOk = true;
            }
            else
            {
                lblStatusBD.Content = "НЕ ГОТОВО";
                lblStatusBD.Foreground = Brushes.Red;
            }

            // On the first call only, the second database is also connected when it is in use and
            // not yet open. This happens after the status label has been set.
            if (_isFirstConnect)
                if (Params.IsUseSecondAbis)
                    if (!BookOperations.IsDbOpened(DbType.DbSecond))
                        BookOperations.Reconnect(DbType.DbSecond);

            _isFirstConnect = false;
        }


        private void btnTestRFID_Click(object sender, RoutedEventArgs e)
        {
            // The RFID reader matters only when take or return mode is on. With both off, the
            // check passes without asking the reader.
            var isReaderOk = (!Params.UseTakeMode && !Params.UseReturnMode) || App.Reader.IsConnected();
            if (isReaderOk)
            {
                lblStatusRFID.Content = "ГОТОВО";
                lblStatusRFID.Foreground = Brushes.Green;
                _isRfidOk = true;
            }
            else
            {
                lblStatusRFID.Content = "НЕ ГОТОВО";
                lblStatusRFID.Foreground = Brushes.Red;
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (CanStart())
            {
                DialogResult = true;
            }
            else
            {
                // Re-running the checks sets any flag that now passes, but start has to be called
                // again to close the dialog.
                btnTestRFID_Click(null, null);
                btnTestCardReader_Click(null, null);
                btnTestBD_Click(null, null);
            }
        }



        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            string tmpSn;
            //шкаф не сразу подключается. Делаем так, чтобы проверка БД была корректной
            var ini = File.Exists("easybook.lic") ? new IniFile("easybook.lic") : new IniFile("telriria.lic");
            // easybook.lic is used when it exists, otherwise telriria.lic. An empty SN closes the
            // window with false.
            tmpSn = ini.Read("SN", "Main", "");

            if (tmpSn == "")
            {
                MessageBox.Show("Файл лицензии не найден");
                DialogResult = false;
                return;
            }
            
            Params.Sn =
            tmpSn;

            try
            {
                // Keeps the first 19 characters of the serial and adds CCCC when the serial ends
                // in FFFF, otherwise FFFF. A serial shorter than 19 characters throws, and the
                // fixed fallback is used instead.
                Params.ShelfSn = tmpSn.Substring(0, 19) + (tmpSn.EndsWith("FFFF") ? "CCCC" : "FFFF");
            }
            catch
            {
                Params.ShelfSn ="AAAABBBB-CCCC-DDDD-EEEE";
            }

            //проверяем 3 раза. На сервере иногда задержки

            for (int i = 1; i < 3; i++)
            {
                btnStart_Click(this, null);

                if (DialogResult == true) break;
            }

        }

    }

}
