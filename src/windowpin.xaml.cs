/*
 * Collects a PIN on an on-screen digit pad for the card label passed in and checks it with
 * BookOperations.GetUserName. A matching PIN closes the dialog with true and leaves the user's
 * name, category, e-mail, debt, overdue flag and library system in public fields for the caller. A
 * wrong PIN or an unknown card shows a resource message for two seconds through the shared timer.
 * If no user name has been found when that timer ends, the dialog closes with false, so an unknown
 * card ends the dialog while a wrong PIN lets the user try again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BriviRix;

namespace RfidStation
{
    /// <summary>
    /// Логика взаимодействия для WindowPin.xaml
    /// </summary>
    public partial class WindowPin
    {
        private string userLabel;
        DispatcherTimer tmrShowMsg = new DispatcherTimer();
        public string UserName;
        public string Category;
        public string EMail;
        public UserDebt Debt;
        public bool HasOverdueBooks;
        public DbType DbType;

        public WindowPin( string userLabel)
        {
            InitializeComponent();
            this.userLabel = userLabel;

            tmrShowMsg.Interval = TimeSpan.FromSeconds(2);
            tmrShowMsg.Tick += tmrShowMsg_Tick;
        }

        /// <summary>
        /// Clears the message set by ShowMsg. UserName is empty only when no user matched the card,
        /// so after a wrong PIN the window stays open.
        /// </summary>
        void tmrShowMsg_Tick(object sender, EventArgs e)
        {
            tmrShowMsg.Stop();
            txtError.Text = string.Empty;

            if (string.IsNullOrEmpty(UserName))
            {
                DialogResult = false;
            }

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The message timer must not fire on the closed window.
            tmrShowMsg.Stop();
            DialogResult = false;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            bool isPinOk;
            var pin = tbxPin.Text;

            // Category, EMail, debt, overdue flag and library system are filled by the same call
            // and handed on with the name.
            UserName = BookOperations.GetUserName( userLabel, pin, out isPinOk, out Category, out Debt, out EMail, out HasOverdueBooks, out DbType);

            if (!string.IsNullOrEmpty(UserName))
            {
                // The name was found but the PIN did not match. UserName stays set, so the timer
                // tick will not close the dialog.
                if (!isPinOk)
                {
                    ShowMsg(Application.Current.Resources["PinError"] as string);
                    return;
                }

                DialogResult = true;
                return;
            }


            ShowMsg(Application.Current.Resources["UnknownCard"] as string); 
        }

        private void btnBackSpace_Click(object sender, RoutedEventArgs e)
        {
            if (tbxPin.Text != string.Empty)
            {
                var s = tbxPin.Text;
                tbxPin.Text = s.Remove(s.Length - 1);
            }

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                var s = (sender as Button).Content;
                int digit;

                // Only buttons whose content is a string that parses as an integer add to the PIN,
                // so content "7" appends 7. Other buttons sharing this handler do nothing.
                if ((s is string) && (int.TryParse(s as string, out digit)))
                {
                    tbxPin.Text += s;
                }
            }


        }

        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            tbxPin.Text = string.Empty;
        }

        private void ShowMsg(string text)
        {
            txtError.Text = text;
            tmrShowMsg.Start();
        }

    }

}
