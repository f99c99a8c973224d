/*
 * Shows a web page or feed in an embedded browser, in a window sized to 80% of the primary screen,
 * and limits navigation to an allowed domain or to the single starting URL. LoadRss sets the URL
 * and domain for each showing, the close control only hides the window, and Window_Closing cancels
 * every close, so one instance is reused. With Params.UseIE the browser is shown and its script
 * error dialogs are silenced. A background thread then kills processes named iexplore every 500 ms
 * until the flag set in Window_Closed is seen. An on-screen keyboard can be opened below a
 * shortened window, and the full height is restored when the keyboard closes.
 */
using System;
using System.Windows;
using System.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Navigation;
using RfidStation.Utils.Enums;
using RfidStation.Utils;

namespace RfidStation
{
    /// <summary>
    /// Логика интеракции для WindowRss.xaml
    /// </summary>
    public partial class WindowRss
    {
        private String url;
        private String allowDomain;
        private Thread ieKill;
        private bool needStopThread;
        private KeyBoard keyboard;
        private bool allowAllSites;

        string str = @"<script> function execScript(){return document.body.scrollWidth;} function getHeight(){return document.body.scrollHeight;}</script></head>";
        public WindowRss()
        {
            try
            {
                InitializeComponent();
                ieKill = new Thread(DoExplorerKill) { IsBackground = true };

                // On a 1920×1080 screen this gives 1536×864, placed 43.2 from the top and 192 from
                // the left, which centres the window horizontally.
                Height = SystemParameters.PrimaryScreenHeight * 0.8;
                Width = SystemParameters.PrimaryScreenWidth * 0.8;
                Top = SystemParameters.PrimaryScreenHeight * 0.04;
                Left = SystemParameters.PrimaryScreenWidth * 0.1;

                if (Params.UseIE)
                    web.Visibility = Visibility.Visible;
                else
                    web.Visibility = Visibility.Collapsed;
            }
            catch
            {

            }
        }

        void keyboard_Closing(object sender, CancelEventArgs e)
        {
            // Restores the 80% height that opening the keyboard reduced. Clearing the field lets
            // the next keyboard click create a new keyboard.
            Height = SystemParameters.PrimaryScreenHeight * 0.8;

            keyboard = null;
        }

        private void DoExplorerKill()
        {
            while (!needStopThread)
            {
                const string expName = "iexplore";
                var processes = Process.GetProcesses();

                try
                {
                    foreach (var p in processes)
                    {
                        var s = p.ProcessName;

                        // Process names come without the .exe extension and are compared
                        // lower-cased, so IExplore also matches. An error such as access denied
                        // ends this pass, and the next pass runs after the sleep.
                        if (s.ToLower() == expName)
                        {
                            p.Kill();
                        }
                    }
                }
                catch
                {
                }

                Thread.Sleep(500);
            }
        }

        private void Viewbox_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            if (keyboard != null)
            {
                keyboard.Close();
            }
            Hide();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            btnKeyboard.Visibility = Params.ShowSites || !string.IsNullOrEmpty(Params.InteractiveUrl) ? Visibility.Visible : Visibility.Collapsed;
        }

        public void LoadRss(string url, string allowDomain, bool allowSites = false)
        {
            if (!Params.UseIE)
                brdBusy.Visibility = Visibility.Visible;

            this.url = url;

            if (allowDomain.StartsWith("http://"))
            {
                allowDomain = allowDomain.Remove(0, 7);
            }

            if (allowDomain.StartsWith("https://"))
            {
                allowDomain = allowDomain.Remove(0, 8);
            }

            if (allowDomain.StartsWith("www."))
            {
                allowDomain = allowDomain.Remove(0, 4);
            }

            this.allowDomain = allowDomain;
            allowAllSites = allowSites;

            try
            {
                if (Params.UseIE)
                {
                    web.Navigate(url);
                    ieKill.Start();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When allowDomain is set, a URI is allowed when it contains it as text and its host is
        /// the domain (the part of allowDomain before any '/' or ':') or a subdomain of it. When
        /// it is empty, only the exact starting url is allowed.
        /// </summary>
        private void web_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (allowAllSites)
                return;

            if (allowDomain != "")
            {
                string host = allowDomain.Split('/', ':')[0];
                if (e.Uri.ToString().IndexOf(allowDomain) < 0 ||
                    !(e.Uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase) || e.Uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)))
                    e.Cancel = true;
            }
            else
            {
                if (e.Uri.ToString() != url)
                    e.Cancel = true;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            needStopThread = true;
        }

        private void Border_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            //keyboard
            if (btnKeyboard.Visibility == Visibility.Collapsed)
            {
                return;
            }

            if (keyboard != null)
            {
                keyboard.Activate(); 
                return;
            }

            // On a 1080-pixel screen this gives 1080 - 43.2 - 400 = 636.8, which leaves room below
            // the window for the keyboard.
            Height = SystemParameters.PrimaryScreenHeight - SystemParameters.PrimaryScreenHeight * 0.04 - 400;
            Top = SystemParameters.PrimaryScreenHeight * 0.04;

            keyboard = new KeyBoard(this, Languages.Ru);
            keyboard.Left = (SystemParameters.PrimaryScreenWidth - keyboard.Width) / 2;
            keyboard.Closing += keyboard_Closing;
            keyboard.Topmost = true;

            keyboard.Show();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is always cancelled, so the window can only be hidden and later shown again
            // with a new LoadRss call.
            e.Cancel = true;
        }

        private void web_Navigated(object sender, NavigationEventArgs e)
        {
        }

        private void web_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // WebBrowser keeps its underlying ActiveX control in a non-public property.
                // Setting Silent on that control stops the browser from showing script error
                // dialogs, and any failure leaves the default behaviour.
                object activeXInstance = this.web.GetType().InvokeMember("ActiveXInstance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetProperty, null, web, new object[] { });
                activeXInstance.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.SetProperty, null, activeXInstance, new object[] { true });
            }
            catch
            {
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                keyboard = null;
                web.Dispose();
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            }
            catch 
            {
                
            }
        }
    }
}
