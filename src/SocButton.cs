/*
 * Builds a grid cell with two image buttons, Fb and Vk, side by side, whose enabled state follows
 * the row's OperationResult through OperationResultToBoolConverter. Each button switches its
 * picture between the normal image and the "Not" image whenever its enabled state changes. Both
 * buttons share one click handler, which raises the Click event with the button's Image and the
 * Book taken from that image's DataContext. The converter turns only OperResults.Ok into true, and
 * converts back to Ok or Error.
 */
using System;
using System.Windows.Controls;
using RfidStation.Utils;
using RfidStation.Utils.Enums;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RfidStation
{
    public class SocButton
    {
        #region event
        /// <summary>
        /// A delegate declared inside this class and hiding System.EventHandler here; the sender
        /// passed to it is the clicked Image, not the Button.
        /// </summary>
        public delegate void EventHandler(object sender, Book e);
        public event EventHandler Click;

        /// <summary>
        /// Raises Click only when there is a subscriber.
        /// </summary>
        private void OnClick(Image img,Book e)
        {
            if (Click != null)
                Click(img, e);
        }
        #endregion



        #region

        /// <summary>
        /// The binding has no Source, so both buttons bind to whatever DataContext the returned
        /// grid inherits once it is placed in a row.
        /// </summary>
        public FrameworkElement CreateCellElement(GridView cell, object dataItem)
        {
            Grid grd = new Grid();

            // Two equal star columns split the cell width in half; btn stays in column 0 by
            // default.
            ColumnDefinition col1 = new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) };
            ColumnDefinition col2 = new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) };

            grd.ColumnDefinitions.Add(col1);
            grd.ColumnDefinitions.Add(col2);

            Button btn = new Button();
            System.Windows.Controls.Image img = new Image() { Stretch = Stretch.Uniform, Source = RfidStation.ResourceImages.ImgBigFb, Name = "imgFb" };
            
            btn.Margin = new Thickness(5);

            btn.Click += btnFb_Click;
            // Attached before SetBinding below, so if the bound value starts out false the change
            // fires and the "Not" image is shown.
            btn.IsEnabledChanged +=btnFb_IsEnabledChanged;
            btn.Content = img;
            grd.Children.Add(btn);

            

            Button btn1 = new Button();
            System.Windows.Controls.Image img1 = new Image() { Stretch = Stretch.Uniform, Name="imgVk", Source = RfidStation.ResourceImages.ImgBigVk };
            btn1.Margin = new Thickness(5);
            // The Vk button reuses btnFb_Click; the Book comes from the data context, not from
            // which button was pressed.
            btn1.Click += btnFb_Click;
            btn1.Content = img1;
            btn1.IsEnabledChanged+=btnVk_IsEnabledChanged;
            grd.Children.Add(btn1);
            Grid.SetColumn(btn1, 1);

            // One Binding object is applied to both buttons; each SetBinding call creates its own
            // binding expression.
            Binding bin = new Binding("OperationResult") {Converter=new OperationResultToBoolConverter()};
            btn1.SetBinding(UIElement.IsEnabledProperty, bin);
            btn.SetBinding(UIElement.IsEnabledProperty, bin);
            
             return grd;
        }

        void btnVk_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Button)
            {
                Button btn = sender as Button;
                if (btn.IsEnabled)
                {
                    (btn.Content as Image).Source = RfidStation.ResourceImages.ImgBigVk;
                }
                else
                {
                    (btn.Content as Image).Source = RfidStation.ResourceImages.ImgBigVkNot;
                }
            }
            
        }

        void btnFb_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Button)
            {
                Button btn = sender as Button;
                if (btn.IsEnabled)
                {
                    (btn.Content as Image).Source = RfidStation.ResourceImages.ImgBigFb;
                }
                else
                {
                    (btn.Content as Image).Source = RfidStation.ResourceImages.ImgBigFbNot;
                }
            }
        }

        void btnFb_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Button)
            {
                // Assumes the content is an Image, which CreateCellElement always sets; the Book
                // is inherited through the Image's DataContext.
                Image img = (Image)(sender as Button).Content;
                Book b = img.DataContext as Book;
                if (b != null)
                {
                    OnClick(img,b);
                }
            }
        }

        
        #endregion
    }


    class OperationResultToBoolConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only Ok enables the buttons; every other result disables them. The value must be an
            // OperResults, because the cast does not accept null.
            if ((OperResults)value == OperResults.Ok)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Reverse mapping: true gives Ok and false gives Error, so no other OperResults value is
        /// ever produced.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((bool)value == true)
                return OperResults.Ok;
            else
                return OperResults.Error;
        }

    }
}
