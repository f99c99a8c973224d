/*
 * Browser-control login window that Vk opens when Params.UseIE is on. On creation it ends the
 * WinINet browser session, so session state from earlier users is dropped. On close it deletes the
 * Cookies folder files and expires Facebook's c_user cookie. It takes focus back whenever it loses
 * it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;


namespace RfidStation
{
    /// <summary>
    /// Логика взаимодействия для WindowLoginIE.xaml
    /// </summary>
    public partial class WindowLoginIE
    {
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public WindowLoginIE()
        {
            InitializeComponent();
            SuppressWininetBehavior();
        }

        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            Focus();
        }

        private void ClearCookies()
        {
            var folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Cookies);
            var files = Directory.GetFiles(folderPath);
            // Each file is deleted on its own, and locked or failing files are skipped so the rest
            // are still removed.
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch { }
            }
        }

        private void DeleteFacebookCookie()
        {
            var cookieFormat = "c_user=; expires={0:R}; path=/; domain=.facebook.com";
            // Expiry is set one day in the past in RFC 1123 format, which makes the cookie expire
            // at once.
            var cookie = string.Format(cookieFormat, DateTime.UtcNow.AddDays(-1).ToString("R"));
            Application.SetCookie(new Uri("https://www.facebook.com"), cookie);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ClearCookies();
            DeleteFacebookCookie();
        }

        private static void SuppressWininetBehavior()
        {
            try
            {
                // Errors from the native call, such as a missing DLL, are ignored so the window
                // still opens.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
            }
            catch { }
        }
    }
}
