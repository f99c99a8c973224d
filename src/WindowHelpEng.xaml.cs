/*
 * Has the same paging logic as WindowHelp, applied to this window's own XAML pages. Previous and
 * Next move within bounds, First resets to index 0, and each text link selects its page element.
 * Close shuts the window. The window is limited to 750 pixels high on screens under 800 pixels,
 * and a full collection runs on unload.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace RfidStation
{
    /// <summary>
    /// Логика взаимодействия для WindowHelpEng.xaml
    /// </summary>
    public partial class WindowHelpEng : Window
    {
        public WindowHelpEng()
        {
            InitializeComponent();
            // Keeps the window inside small screens; for example, a 768-pixel-high screen gets a
            // 750-pixel window.
            if (SystemParameters.PrimaryScreenHeight < 800)
            {
                Height = 750;
            }


        }

        private void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing on the first page or when no page is selected.
            if (bookHelp.SelectedIndex > 0)
            {
                bookHelp.SelectedIndex--;
            }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Stops at the last page. With 5 pages, index 4 is the highest reachable.
            if (bookHelp.SelectedIndex < bookHelp.Items.Count - 1)
            {
                bookHelp.SelectedIndex++;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TxtTake_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Pages are selected by reference, so each link works whatever the page order.
            bookHelp.SelectedItem = pageTake;
        }

        private void TxtUserReturn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bookHelp.SelectedItem = pageUserReturn;
        }

        private void TxtUserCabinet_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bookHelp.SelectedItem = pageUserCabinet;
        }

        private void TxtUserBooks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bookHelp.SelectedItem = pageUserBooks;
        }

        private void TxtRenew_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bookHelp.SelectedItem = pageRenew;
        }

        private void TxtOrders_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bookHelp.SelectedItem = pageOrders;
        }

        private void TxtReturnWithoutAuth_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bookHelp.SelectedItem = pageReturnWithoutAuth;
        }

        private void TxtUserSettings_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bookHelp.SelectedItem = pageUserSettings;
        }

        private void BtnFirst_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the first page in one step.
            bookHelp.SelectedIndex = 0;
        }

        private void TxtRecommended_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bookHelp.SelectedItem = pageRecommended;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Forces a collection of every generation when the window unloads.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced); // clean up to free some memory
        }
    }
}
