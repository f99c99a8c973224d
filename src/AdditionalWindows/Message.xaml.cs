using System.Windows;
using System.Windows.Media.Effects;

namespace RfidStation.AdditionalWindows
{
    public partial class Message 
    {
        #region Зависимости

        /// <summary> Зависимость для заполненности поля 1 </summary>
        public static readonly DependencyProperty MsgProperty =
            DependencyProperty.Register("Msg", typeof (string), typeof (Message), new PropertyMetadata(null));

        #endregion

        #region Свойства

        /// <summary> Строка с сообщением1 </summary>
        public string Msg
        {
            // Backed by a dependency property so XAML bindings update when Msg changes.
            get { return (string) this.GetValue(MsgProperty); }
            set { this.SetValue(MsgProperty, value); }
        }

        #endregion

        public Message(string message)
        {
            InitializeComponent();

            Msg = message;
            
            // The window is its own DataContext, so XAML binds to Msg directly.
            DataContext = this;
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        ///     блюр фона при загрузке окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets, not adds, the main window effect; closing any message clears it even if
            // another is still open.
            App.Current.MainWindow.Effect = new BlurEffect { Radius = 7 };
        }

        /// <summary>
        ///     разблюр фона при выгрузке окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            App.Current.MainWindow.Effect = null;
        }
    }
}
