/*
 * Lets a user post the titles of successfully processed books to VK or Facebook. Both image
 * handlers follow the same path: check once whether the site is reachable and cache the answer,
 * build a comma-separated list of the book names whose operation succeeded, and format it with the
 * Info resource. They then either post with an existing access token or start getting one. A
 * ShareResult window reports the outcome, and closing this window, including on deactivation, asks
 * the parent main window to update the user session.
 */
using System;
using System.Windows;
using RfidStation.Utils.Enums;
using System.ComponentModel;
using RfidStation.Utils;
using System.Windows.Input;

namespace RfidStation
{
    public partial class WndShare
    {
        private BindingList<Book> books;
        private MainWindow parent;
        
        /// <summary>
        /// Null means the site has not been probed yet. After the first click, the cached answer is
        /// reused for the rest of this window's life.
        /// </summary>
        private bool? isVkConnected = null;
        private bool? isFbConnected = null;

        public WndShare(MainWindow owner, BindingList<Book> books)
        {
            InitializeComponent();
            parent = owner;
            this.books = books;
            Closed += WndShare_Closed;
        }

        void WndShare_Closed(object sender, EventArgs e)
        {
            parent.UpdateUserSession();
        }

        private void Viewbox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isVkConnected.HasValue == false)
            {
                isVkConnected = DomainHelper.IsDomainConnected("https://vk.com");
            }


            if (isVkConnected == false)
            {
                ShareResult shareResult = new ShareResult(false, true);
                shareResult.Show();
                return;
            }

            string books_s = "";

            if (books == null)
            {
                return;
            }

            // Only books with OperResults.Ok are named, so for A ok, B failed and C ok the list is
            // "A, C". A list with no successes still produces a message, with an empty list.
            for (int i = 0; i < books.Count; i++)
            {
                if (books[i].OperationResult == OperResults.Ok)
                {
                    if (books_s.Length == 0)
                    {
                        books_s += books[i].BookName;
                    }
                    else
                    {
                        books_s += ", " + books[i].BookName;
                    }
                }
            }

            string msg=string.Format(Application.Current.Resources["Info"] as string, books_s);

            Vk vk;

            // A token stored on App is reused. Without one, the client is built from the message,
            // and an empty AccessToken below sends the user to GetAccessToken instead of posting.
            if (!string.IsNullOrEmpty(App.VkToken))
            {
                vk = new Vk(App.VkToken);
            }
            else
            {
                vk = new Vk(0, msg);
            }
                vk.Parent = parent;

            if (!string.IsNullOrEmpty(vk.AccessToken))
            {
                var result = vk.SendMessageOnWall(msg);

                // On success the share window closes, which updates the parent's session through
                // Closed. On failure it stays open so the user can try again.
                if (result)
                {
                    ShareResult shareResult = new ShareResult(true, false);
                    shareResult.Show();
                    Close();
                }
                else
                {
                    ShareResult shareResult = new ShareResult(false, false);
                    shareResult.Show();
                }
            }
            else
            {
                vk.GetAccessToken(this);
            }
        }

        private void Image_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            // Same cached reachability check as for VK, probing the Facebook site on first use.
            if (isFbConnected.HasValue == false)
            {
                isFbConnected = DomainHelper.IsDomainConnected("https://www.facebook.com");
            }


            if (isFbConnected == false)
            {
                ShareResult shareResult = new ShareResult(false, true);
                shareResult.Show();
                return;
            }

            string books_s = "";

            if (books == null)
            {
                return;
            }

            for(int i=0; i<books.Count; i++)
            {
                if (books[i].OperationResult == OperResults.Ok)
                {
                    if (books_s.Length == 0)
                    {
                        books_s += books[i].BookName;
                    }
                    else
                    {
                        books_s += ", " + books[i].BookName;
                    }
                }
            }

            string msg = string.Format(Application.Current.Resources["Info"] as string, books_s);

            FaceBook fb;

            if (!string.IsNullOrEmpty(App.FbToken))
            {
                fb = new FaceBook(App.FbToken);
            }
            else
            {
                // Mirrors the VK branch: the App token is used if present, otherwise a client is
                // built from the message and still needs a token.
                fb = new FaceBook("", msg);
            }

            fb.parent = parent;

            if (!string.IsNullOrEmpty(fb.AccessToken))
            {
                var result = fb.SendMessageOnWall(msg);

                if (result)
                {
                    ShareResult shareResult = new ShareResult(true, false);
                    shareResult.Show();
                    Close();
                }
                else
                {
                    ShareResult shareResult = new ShareResult(false, false);
                    shareResult.Show();
                }
            }
            else
            {
                fb.GetAccessToken(this);
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Losing focus closes the window, and WndShare_Closed then refreshes the parent's
            // session.
            Close();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {

            try
            {
                books = null;
            }
            catch (Exception)
            {
                
            }
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }
    }
}
