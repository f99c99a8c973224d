/*
 * Shows the outcome of a social network post in a small window that fades in over 800 ms, stays
 * for 1500 ms and fades out over 800 ms before closing itself, about 3.1 seconds in all. The
 * constructor picks the image and the text. Window_Loaded, Anim_Completed, Tmr_Tick and
 * Anim_Completed_1 then run as a chain, each one started by the previous one's completion.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RfidStation
{
    /// <summary>
    /// Interaction logic for ShareResult.xaml
    /// </summary>
    public partial class ShareResult
    {
        public ShareResult()
        {
            InitializeComponent();
        }

       

        private ImageSource ImgOk = BitmapFrame.Create(new Uri("pack://application:,,,/RfidStation;component/Resources/Images/Ok.png"));
        private ImageSource ImgError = BitmapFrame.Create(new Uri("pack://application:,,,/RfidStation;component/Resources/Images/Error.png"));
        /// <summary>
        /// Создание окна с результатом постинга на сайтах соц. сетей
        /// </summary>
        /// <param name="result">Результат true / false</param>
        /// <param name="err">true - Отсутствие доступа</param>
        public ShareResult(bool result, bool err = false,string msg=null)
        {
            InitializeComponent();
            if (result)
            {
                imgResult.Source = ImgOk;
                txtResult.Text = (string) Application.Current.Resources["SuccessfullyPosted"];
            }
            else
            {
                imgResult.Source = ImgError;
                // err matters only when result is false. It replaces the posting error text with a
                // fixed Russian no-access message.
                if(!err)
                    txtResult.Text = (string) Application.Current.Resources["PostingError"];
                else
                    txtResult.Text = "Доступ отсутствует";
            }

            // A non-null msg overrides both the image and the text, even when result is true.
            if (msg != null)
            {

                imgResult.Source = ImgError;
                txtResult.Text = msg;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var anim = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(800)
            };

            anim.Completed += Anim_Completed;
            BeginAnimation(OpacityProperty, anim);
        }


        private void Anim_Completed(object sender, EventArgs e)
        {
            
            // Starts the 1500 ms pause between the end of the fade-in and the start of the
            // fade-out.
            var tmr = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            tmr.Tick += Tmr_Tick;
            tmr.Start();
            
        }

        private void Tmr_Tick(object sender, EventArgs e)
        {
            // Stopping the timer makes it fire only once.
            if(sender is DispatcherTimer) ((DispatcherTimer)sender).Stop();
            
            // Releases the finished fade-in's hold on Opacity before the fade-out from 1.0 is
            // applied.
            BeginAnimation(OpacityProperty, null);

            var anim = new DoubleAnimation()
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(800),
                
            };
            
            anim.Completed += Anim_Completed_1;
            BeginAnimation(OpacityProperty, anim);
        }

        private void Anim_Completed_1(object sender, EventArgs e)
        {
            Close();
        }
    }
}
