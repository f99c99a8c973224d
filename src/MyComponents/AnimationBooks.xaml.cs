using System.Windows.Controls;

namespace RfidStation.MyComponents
{
    /// <summary>
    ///     Логика взаимодействия для AnimationBooks.xaml
    /// </summary>
    public partial class AnimationBooks
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public AnimationBooks()
        {
            InitializeComponent();
        }
    }
}
