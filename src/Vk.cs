/*
 * Posts a text message to a user's VK wall. The OAuth path runs in order: construct with the post
 * text, set Parent, then call GetAccessToken. That opens a login window, picked by Params.UseIE,
 * and shows Parent's splash border. In the IE path each navigation goes to BrowserChangeAddress,
 * which reads the token from the redirect URL, posts, shows a ShareResult and closes the windows.
 * Closing either login window hides the splash again. The single-argument constructor takes an
 * existing token for calling SendMessageOnWall directly.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Navigation;

namespace RfidStation
{
    public class Vk
    {
        /// <summary>
        /// Stays null when built by the two-argument constructor until a redirect supplies it.
        /// </summary>
        public string AccessToken;
        private const string VkApiUrl = "https://api.vk.com/method/";
        private readonly string _authorizeUrl;
        private readonly string _post;
        private WindowLogin _wndAwesomium;
        private WindowLoginIE _wndInternetExplorer;
        private WndShare _wndShares;
        private string user_id;
        public MainWindow Parent;

        public Vk(string accessToken)
        {
            AccessToken = accessToken;
        }

        public Vk(int appId, string post)
        {
            appId = 1234567;
            _authorizeUrl =
                string.Format("https://oauth.vk.com/authorize?client_id={0}&display=mobile&lang=ru&redirect_uri=https://oauth.vk.com/blank.html&scope=wall,photos&response_type=token", appId);
            _post = post;
        }

        //выполняет get - запрос с параметрами getData и apiUrl
        private HttpWebResponse GetRequest(string getData, string apiUrl)
        {
            // The URL is plain concatenation, so getData must already be escaped. GetResponse
            // throws on error status codes, and the caller catches that.
            var request = WebRequest.Create(apiUrl + "?" + getData) as HttpWebRequest;
            request.Method = "GET";
            request.ContentType = "application/x-www-form-urlencoded";
            return (HttpWebResponse) request.GetResponse();
        }

        //постит пользователю на стену сообщение msg.
        public bool SendMessageOnWall(string msg)
        {
            // With no token, no request is made.
            if (AccessToken == null)
                return false;
            try
            {
                // The token is stored on the current user before the request, so it is kept even
                // when the post fails.
                App.CurrentUser.VkToken = AccessToken;
                // A null message is sent as an empty string.
                var getData = "v=5.90&message=" + Uri.EscapeDataString(msg ?? "") + "&access_token=" + AccessToken;
                using var resp = GetRequest(getData, VkApiUrl + "wall.post");
                using Stream str = resp.GetResponseStream();
                byte[] array = { };
                using (var ms = new MemoryStream())
                {
                    // A null response stream leaves the array empty, so the checks below fail.
                    if (str != null)
                        str.CopyTo(ms);
                    array = ms.ToArray();
                }
                string answer = Encoding.Default.GetString(array);
                // Success is judged by text only: the body must contain "post_id" and must not
                // contain "-6" anywhere.
                return (answer.IndexOf("post_id", StringComparison.Ordinal) >= 0) &&
                       (answer.IndexOf("-6", StringComparison.Ordinal) < 0);
            }
            catch (Exception)
            {
                // Network and HTTP errors are reported as false, not thrown.
                return false;
            }
        }
        /// <summary>
        /// Выполняет операцию логина в В контакте.
        /// </summary>
        public void GetAccessToken(WndShare wnds)
        {
            _wndShares = wnds;
            if (!Params.UseIE)
            {
                _wndAwesomium = new WindowLogin
                                    {
                                        Topmost = true
                                    };
                _wndAwesomium.Closing += WndAwesomiumClosing;
                _wndAwesomium.Show();
                // Centres a 700-pixel-high window vertically. For example, a 1080-pixel screen
                // gives Top = 190.
                _wndAwesomium.Top = (SystemParameters.PrimaryScreenHeight - 700)/2;
                // Parent must be set before this call, or this line throws.
                Parent.brdSplash.Visibility = Visibility.Visible;
            }
            else
            {
                _wndInternetExplorer = new WindowLoginIE();
                // Every URL the browser is about to load is checked before navigation.
                _wndInternetExplorer.web.Navigating += web_Navigating;
                _wndInternetExplorer.Closing += WndAwesomiumClosing;
                _wndInternetExplorer.web.Source = new Uri(_authorizeUrl);
                _wndInternetExplorer.Topmost = true;
                _wndInternetExplorer.Show();
                _wndInternetExplorer.Top = (SystemParameters.PrimaryScreenHeight - 700) / 2;
                Parent.brdSplash.Visibility = Visibility.Visible;
                var keyBoard = new KeyBoard(_wndInternetExplorer) { Topmost = true };
                keyBoard.Show();
            }  
        }

        private void BrowserChangeAddress(Window sender, string url)
        {
            // On denial the window closes; the expires_in check then returns.
            if (url.IndexOf("error=access_denied", StringComparison.Ordinal) >= 0)
                sender.Close();
            // Login pages and other URLs without expires_in are ignored. Only the token redirect
            // goes on.
            if (url.IndexOf("expires_in", StringComparison.Ordinal) < 0)
            {
                return;
            }
            // Keeps only the text after '#'. For example,
            // "…blank.html#access_token=abc&expires_in=86400&user_id=5" becomes
            // "access_token=abc&expires_in=86400&user_id=5". That splits into pairs, giving
            // AccessToken "abc" and user_id "5".
            url = url.Remove(0, url.IndexOf("#", StringComparison.Ordinal) + 1);
            string[] list = url.Split('&');
            foreach (string t in list)
            {
                string[] pair = t.Split('=');
                if (pair[0] == "access_token")
                    AccessToken = pair[1];
                if (pair[0] == "user_id")
                    user_id = pair[1];
            }
            // If no access_token pair was found, AccessToken keeps its earlier value. When that is
            // null, SendMessageOnWall returns false and the failure result is shown.
            if (AccessToken != "")
            {
                if (SendMessageOnWall(_post))
                {
                    var result = new ShareResult(true, false);
                    result.Show();
                    // Only on success is the token saved app-wide and the share window closed.
                    App.VkToken = AccessToken;
                    _wndShares?.Close();
                }
                else
                {
                    var result = new ShareResult(false, false);
                    result.Show();
                }
            }

            // Closing here fires WndAwesomiumClosing, which hides the splash.
            sender.Close();
        }

        private void web_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            BrowserChangeAddress(_wndInternetExplorer, e.Uri.ToString());
        }

        private void wb_AddressChanged(object sender, EventArgs e)
        {

        }


        private void WndAwesomiumClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Both login windows use this handler.
            Parent.brdSplash.Visibility = Visibility.Collapsed;
        }
    }
}
