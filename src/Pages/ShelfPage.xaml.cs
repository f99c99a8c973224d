/*
 * Shows the main window's shelf and returned-book collections, bound directly so changes made to
 * them appear in the lists; the back button puts MainWindow.MainPage back in the frame.
 */
using System.Windows;

namespace RfidStation.Pages
{
    /// <summary>
    /// Книги на умной полке и книги, возвращенные через нее
    /// </summary>
    public partial class ShelfPage
    {
        private readonly MainWindow parent;

        public ShelfPage(MainWindow owner)
        {
            InitializeComponent();
            parent = owner;
            lstShelfBooks.ItemsSource = parent.shelfBooks;
            lstReturnedBooks.ItemsSource = parent.returnedBooks;
        }

        private void BtnGoBack_Click(object sender, RoutedEventArgs e)
        {
            parent.frame.Content = MainWindow.MainPage;
        }
    }
}
