/*
 * Login window that Vk opens when Params.UseIE is off. Whenever it loses focus it calls Focus to
 * take focus back.
 */
using System.ComponentModel;
using System.Windows;

namespace RfidStation
{
    /// <summary>
    /// Логика взаимодействия для WindowLogin.xaml
    /// </summary>
    public partial class WindowLogin
    {
        public KeyBoard Keyboard;

        public WindowLogin()
        {
            InitializeComponent();
        }

        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            Focus();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {

        }
    }
}
