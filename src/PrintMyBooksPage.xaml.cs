/*
 * Produces a receipt listing a reader's borrowed or ordered books. When StationPrinter.exe exists
 * in the working directory, the constructor writes the receipt data to print.txt and starts that
 * program instead. Otherwise it fills the page's XAML elements, adding one bordered two-row grid
 * per book, and prints the main border through PrintDialog, but only when PrinterCheck.Status
 * reports Ok.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using Application = System.Windows.Application;

namespace RfidStation
{
    /// <summary>
    /// Interaction logic for PrintMyBooksPage.xaml
    /// </summary>
    public partial class PrintMyBooksPage : Page
    {
        /// <summary>
        /// All work happens in the constructor. A null or empty book list leaves the initialized
        /// page blank and prints nothing.
        /// </summary>
        public PrintMyBooksPage(BindingList<Book> books, string clientFio,string clientId, bool isOrder, MainWindow wnd)
        {
            InitializeComponent();
            if (books == null || books.Count == 0) return;
            // Keeps only the last ten characters of the ID, so "123456789012" becomes
            // "3456789012".
            if (Params.ShortUhfReaderCard && clientId.Length >= 10)
            {
                clientId = clientId.Substring(clientId.Length -10, 10);
            }
            if (File.Exists("StationPrinter.exe"))
            {
                // print.txt holds the language, the width, the receipt kind and the name on
                // separate lines, then the books. 37.795… equals 96 / 2.54, the number of WPF
                // units per centimetre, so the default 4.85 becomes about 183.3.
                var str = wnd.CurrentLang + Environment.NewLine + Params.ReceiptWidth*37.79527559055118 +
                          Environment.NewLine;
                str += (isOrder ? "Orders" : "MyBooks") + Environment.NewLine + clientFio + Environment.NewLine;
                foreach (var book in books)
                {
                    // Each book is written with its ToString text and followed by a ‡ separator.
                    str += book + "‡";
                }
                // Drops the final ‡. The list is known to be non-empty here, so the string always
                // ends with one.
                str = str.Remove(str.Length - 1);
                File.WriteAllText("print.txt", str, Encoding.UTF8);
                Process.Start("StationPrinter.exe");
                return;
            }
            var pd = new PrintDialog();
            // Uses the same width conversion as the print.txt path, so both receipts share one
            // width.
            brdMain.Width = Params.ReceiptWidth*37.79527559055118;
            if (File.Exists("ReceiptLogo.png"))
            {
                imgHeader.Source = BitmapFrame.Create(new Uri("ReceiptLogo.png", UriKind.Relative));
                // The logo row is given a height of 120 when the image exists and collapses to 0
                // when it does not.
                rowImage.Height = new GridLength(120);
            }
            else
            {
                rowImage.Height = new GridLength(0);
            }
            // Only the first entry gets a top border. Later entries rely on the bottom edge above
            // them, which avoids doubled lines.
            var isFirst = true;

            fio.Text = clientFio + "\n[" + clientId + "]";
            txtDate.Text = Application.Current.Resources["Date"] + ": " + DateTime.Now.ToString("dd.MM.yyyy HH:mm");
            txtOperation.Text = isOrder
                ? (string) Application.Current.Resources["OrderedBooks"]
                : (string) Application.Current.Resources["YourBooks"];
            foreach (var book in books)
            {
                var grd = new Grid();
                grd.RowDefinitions.Add(new RowDefinition());
                grd.RowDefinitions.Add(new RowDefinition());
                var txt = new TextBlock()
                {
                    FontWeight = FontWeights.Medium,
                    Text = book.BookName,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(7, 1, 7, 1)
                };
                grd.Children.Add(txt);

                txt = new TextBlock()
                {
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    FontSize = 12,
                    Margin = new Thickness(7, 1, 7, 3)
                };
                string _str = "";
                if (!isOrder)
                {
                    _str = "";
                    if (book.InvNumber != string.Empty)
                    {
                        _str += (string) Application.Current.Resources["InventoryNumber"] + " : " + book.InvNumber;
                    }
                    _str += Environment.NewLine + (string) Application.Current.Resources["ReturnBefore"] + ": " +
                            book.DateReturn.ToString("dd.MM.yyyy");
                }
                else
                {
                    // Orders show the book ID and the order status on two lines, each after its
                    // localized label.
                    _str = ((string) Application.Current.Resources["Shifr"]) +
                           string.Format(": {0}{1}{2}: {3}", book.BookId, Environment.NewLine,
                               Application.Current.Resources["Status"], book.OrderStatus);
                }
                txt.Text = _str;
                grd.Children.Add(txt);
                Grid.SetRow(txt, 1);
                var line = new Border()
                {
                    BorderThickness = new Thickness(1, isFirst ? 1 : 0, 1, 1),
                    BorderBrush = Brushes.Black
                };
                grd.Children.Add(line);
                Grid.SetRowSpan(line, 2);
                isFirst = false;
                Elements.Children.Add(grd);
            }
            // When the printer is not Ok, the receipt is built but not printed, and no message is
            // shown.
            if (PrinterCheck.Status != PrinterCheck.PrinterState.Ok)
                return;
            try
            {
                // Layout is forced here because the page cannot be displayed while its constructor
                // runs. Ten units are taken off the printable height.
                var sz = new Size(pd.PrintableAreaWidth, pd.PrintableAreaHeight - 10);
                brdMain.Measure(sz);
                brdMain.Arrange(new Rect(0, 0, sz.Width, sz.Height));
                pd.PrintVisual(brdMain, "");
            }
            catch
            {
            }
        }
    }
}
