/*
 * Posts a message to the user's Facebook feed through the Graph API. GetAccessToken opens a
 * browser login window at the OAuth dialog with a token response type, and every navigation of
 * that window is passed to BrowserChangeAddress. BrowserChangeAddress takes the access token from
 * the redirect fragment, resolves the user id through the /me endpoint, posts PostStr to that
 * user's feed and shows a ShareResult window. AccessToken, _userId and PostStr are shared state
 * filled in that order. parent must be set before GetAccessToken, because its splash border is
 * shown while the login window is open and hidden when it closes.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Navigation;

namespace RfidStation
{
    /// <summary>
    /// Обертка для работы с системой Facebook
    /// </summary>
    public class FaceBook
    {
        public string AccessToken;       
       
        private long _userId;
        private readonly string _appId;
        
        private const string ApiUrl = @"https://graph.facebook.com/me";
        private const string AuthorizeUrl = @"https://www.facebook.com/v8.0/dialog/oauth?client_id={0}&display=popup&scope={1}&redirect_uri=http://www.facebook.com/connect/login_success.html&response_type=token";

        
        /// <summary>
        /// Sends getData as the query string of a GET. The caller owns and disposes the returned
        /// response, and an HTTP error status comes back as an exception from GetResponse.
        /// </summary>
        private static HttpWebResponse GetRequest(string getData,string apiUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(apiUrl + "?" + getData);
            request.Method = "GET";
            request.ContentType = "application/x-www-form-urlencoded";
            return (HttpWebResponse)request.GetResponse();
        }
        private static HttpWebResponse PostRequest(string postData,string apiUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(apiUrl);
            request.Method = "POST";
            var data = new UTF8Encoding().GetBytes(postData);
            request.ContentType = "application/x-www-form-urlencoded";

            // ContentLength has to be set before GetRequestStream is called. The body is the UTF-8
            // bytes of postData.
            request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream())
            {
                // write the data to be posted to the outgoing stream
                stream.Write(data, 0, data.Length);
                stream.Close();
            }
            return (HttpWebResponse)request.GetResponse();
        }

        private WindowLogin _wndAwesomium;
        private WindowLoginIE _wndInternetExplorer;
        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        /// <param name="appId">Идентификатор программы</param>
        /// <param name="post">Публикуемое сообщение</param>
        public FaceBook(string appId,string post)
        {
            PostStr = post;
            _appId = "YOUR_FACEBOOK_APP_ID";
        }
        /// <summary>
        /// Конструктор для постинга со сторонним токеном
        /// </summary>
        /// <param name="accessToken">сторонний созданный токен</param>
        public FaceBook(string accessToken)
        {
            AccessToken = accessToken;
            // Makes a network call during construction. If it fails, _userId stays 0 and
            // SendMessageOnWall later returns false.
            _userId = GetUserID();
        }

        public string PostStr;
        public MainWindow parent;
        private WndShare _wndShares;
        /// <summary>
        /// Регистрация и полученеи токена доступа 
        /// </summary>
        public void GetAccessToken(WndShare wnds)
        {
            // Kept so that a successful post can close the share window.
            _wndShares = wnds;
            if (Params.UseIE)
            {
                _wndInternetExplorer = new WindowLoginIE();
                _wndInternetExplorer.web.Navigating += web_Navigating;
                _wndInternetExplorer.Closing += WndAwesomiumClosing;
                _wndInternetExplorer.web.Source = new Uri(string.Format(AuthorizeUrl, _appId, "email,user_birthday,user_friends,publish_actions,public_profile"));
                _wndInternetExplorer.Topmost = true;
                _wndInternetExplorer.Show();
                // Top is set after Show so that a window 700 units tall sits mid-screen. For
                // example, on a 1080-unit screen Top becomes 190.
                _wndInternetExplorer.Top=(SystemParameters.PrimaryScreenHeight-700)/2;
                parent.brdSplash.Visibility = Visibility.Visible;
                var kb = new KeyBoard(_wndInternetExplorer) {Topmost = true};
                kb.Show();
            }
        }

        private void WndAwesomiumClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs however the login window is closed, including the Close calls in
            // BrowserChangeAddress, so the splash is hidden again.
            parent.brdSplash.Visibility = Visibility.Collapsed;
        }

        private void BrowserChangeAddress(Window sender,string url)
        {
            if (url.IndexOf("error=access_denied", StringComparison.Ordinal) >= 0)
                sender.Close();
            // A URL lacking expires_in, access_token or a '#' fragment is passed through
            // untouched. Only a URL with all three is parsed for the token.
            if (url.IndexOf("expires_in", StringComparison.Ordinal) < 0)
                return;
            if (!url.Contains("access_token") || !url.Contains("#")) return;

            // For example, '...#access_token=abc&expires_in=5000' is cut to
            // 'access_token=abc&expires_in=5000', split on '&' and then on '=', leaving
            // AccessToken as 'abc'.
            url = url.Remove(0, url.IndexOf("#", StringComparison.Ordinal) + 1);
            var pairs = url.Split('&');
            foreach (var t in pairs)
            {
                var keyValue = t.Split('=');
                if (keyValue[0] == "access_token") AccessToken = keyValue[1];
            }
            // The user id must be resolved before posting, because SendMessageOnWall refuses to
            // post while the id is 0.
            _userId = GetUserID();
            if (SendMessageOnWall(PostStr))
            {
                var f=new ShareResult(true);
                f.Show();
                // The token is stored in App.FbToken only after a successful post.
                App.FbToken = AccessToken;
                _wndShares?.Close();

            }
            else
            {
                var f = new ShareResult(false);
                f.Show();
            }
            // Closes the login window in both outcomes, which fires the Closing handler that hides
            // the splash.
            sender.Close();
        }

        private void wb_AddressChanged(object sender)
        {
        }

        private void web_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            BrowserChangeAddress(_wndInternetExplorer,e.Uri.ToString());
        }

        private long GetUserID()
        {
            long userId = 0;
            // Every failure, whether from the network or from JSON parsing, is swallowed and
            // leaves the result at 0.
            try
            {
                using var response = GetRequest("access_token="+AccessToken, ApiUrl);
                
                if (response!=null)
                    try
                    {
                        var responseStream = response.GetResponseStream();
                        var user = new User();
                        // The /me reply is read as a User data contract, and only its id is used.
                        var jsonSer = new DataContractJsonSerializer(user.GetType());
                        if (responseStream != null) userId = ((User) jsonSer.ReadObject(responseStream)).id;
                    }
                    catch
                    {
                        // ignored
                    }

            }
            catch
            {
                // ignored
            }
            return userId;
        }

        [System.Runtime.Serialization.DataContract]
        internal class User
        {
            [System.Runtime.Serialization.DataMember]
            internal string name;

            [System.Runtime.Serialization.DataMember]
            internal long id;
        }

        /// <summary>
        /// Отправка сообщения на стену FB
        /// </summary> 
        public bool SendMessageOnWall(string message)
        {
            if (_userId == 0) return false;
            // The message travels URL-escaped in the query string, with null becoming empty. The
            // token goes in the form-encoded body.
            var postUrl = $"https://graph.facebook.com/{_userId}/feed?message={Uri.EscapeDataString(message ?? "")}";
            var reqStr = "access_token=" + AccessToken;
            try
            {
                using var response = PostRequest(reqStr, postUrl);
                if (response == null) return false;
                var result = new Response();
                try
                {
                    var responseStream = response.GetResponseStream();
                    var jsonSer = new DataContractJsonSerializer(result.GetType());
                    if (responseStream != null)
                        result = (Response) jsonSer.ReadObject(responseStream);
                }
                catch
                {
                    result = null;
                }
                // Success means the reply parsed as a Response object. A parse failure sets result
                // to null, and an exception thrown by the request falls through to false.
                return result != null;
            }
            catch {
                //ignore
            }
            return false;
        }
        
        [System.Runtime.Serialization.DataContract]
        internal class Response
        {
            [System.Runtime.Serialization.DataMember]
            internal string id;
        }
    }
}
