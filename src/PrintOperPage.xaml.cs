/*
 * Prints a receipt for a take, return or renewal, covering only the books that have an operation
 * result. If StationPrinter.exe exists in the working directory, the receipt data are written to
 * print.txt and that program is started instead. Otherwise the page's own layout is filled in: an
 * optional logo, the client name and card, one bordered group for successful books and one for
 * failed ones, the date and the operation name. That layout is then printed to the print dialog's
 * default printer when PrinterCheck reports it ready. CreateBooksGrid reads _isReturn and
 * _isRenew, so both are set before it runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RfidStation.Utils;
using RfidStation.Utils.Enums;
using System.Text;
using System.Diagnostics;

namespace RfidStation
{
    /// <summary>
    /// Interaction logic for PrintOperPage.xaml
    /// </summary>
    public partial class PrintOperPage
    {
        private bool _isReturn;
        private bool _isRenew;

        /// <summary>
        /// Конструктор печати чека выдачи/приема книг
        /// </summary>
        /// <param name="books">Книги</param>
        /// <param name="clientFio">ФИО клиента</param>
        /// <param name="clientId">Штрих код, номер карты клиента</param>
        /// <param name="wnd">Родительское окно (MainWindow)</param>
        /// <param name="isReturn">Выдача = false/Прием = true</param>
        /// <param name="isRenew">Выдача = false/Продление = true</param>
        public PrintOperPage(BindingList<Book> books, string clientFio, string clientId, MainWindow wnd, bool isReturn, bool isRenew = false)
        {
            InitializeComponent();
            _isRenew = isRenew;
            _isReturn = isReturn;
            // With ShortUhfReaderCard on, only the last 10 characters of the card id are kept. For
            // example, a 14-character id keeps characters 5 to 14, and shorter ids stay as they
            // are.
            if (Params.ShortUhfReaderCard && clientId.Length >= 10)
                clientId = clientId.Substring(clientId.Length - 10, 10);
            // Books whose result is None took no part in the operation and are left off. If no
            // books remain, nothing is printed.
            var listBooks = books?.Where(x => x.OperationResult != OperResults.None).ToList();
            if (listBooks == null || listBooks.Count == 0) return;
            if (File.Exists("StationPrinter.exe"))
            {
                // The print.txt lines are, in order: the current language, the receipt width
                // (ReceiptWidth times the same scale used for brdMain below), the operation word,
                // the client name, and then the books.
                string data = wnd.CurrentLang+Environment.NewLine+(Params.ReceiptWidth*37.79527559055118)+Environment.NewLine;
                // isReturn takes precedence over isRenew when both are true.
                data += (isReturn ? "Return" : isRenew ? "Renew" : "Take") + Environment.NewLine;
                data += clientFio + Environment.NewLine;
                // Fields within a book are separated by '†' by Book.ToString, and books are
                // separated by '‡'. The trailing '‡' is removed next, so two books give 'A‡B‡'
                // trimmed to 'A‡B'.
                listBooks.ForEach(delegate(Book b) { data += b.ToString() + "‡"; });
                data = data.Remove(data.Length - 1);
                File.WriteAllText("print.txt",data,Encoding.UTF8);
                Process.Start("StationPrinter.exe");
                return;
            }
            PrintDialog printDialog = new PrintDialog();
            brdMain.Width = Params.ReceiptWidth * 37.79527559055118;
            if (File.Exists("ReceiptLogo.png"))
            {
                imgHeader.Source = BitmapFrame.Create(new Uri("ReceiptLogo.png", UriKind.Relative));
                // The logo row is 120 units high when the file exists, and a height of 0 collapses
                // it.
                rowImage.Height=new GridLength(120);
            }
            else
                rowImage.Height = new GridLength(0);
            // The client box is hidden only when both the name and the id are empty.
            brdFio.Visibility = string.IsNullOrEmpty(clientFio) && string.IsNullOrEmpty(clientId)?Visibility.Collapsed:Visibility.Visible;
            fio.Text = clientFio+"\n[" + clientId+"]";
            pnlSign.Visibility = Params.ReceiptSign ? Visibility.Visible : Visibility.Collapsed;

            // Successful books are listed first and failed ones after; CreateBooksGrid adds
            // nothing for an empty group.
            CreateBooksGrid(OperResults.Ok, listBooks.Where(b => b.OperationResult == OperResults.Ok));

            CreateBooksGrid(OperResults.Error, listBooks.Where(b => b.OperationResult == OperResults.Error));
            txtDate.Text = string.Format("{0}: {1}", Application.Current.Resources["Date"]??"Дата", DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            // Renewal takes precedence and falls back to Russian text when its resource is
            // missing. The Return and Take resources have no fallback.
            txtOperation.Text = isRenew ? (string)Application.Current.Resources["Renewal"] ?? "Продление" : (isReturn ? (string)Application.Current.Resources["Return"]:(string)Application.Current.Resources["Take"]);
            // When the printer is not ready, the receipt is built but not printed.
            if (PrinterCheck.Status != PrinterCheck.PrinterState.Ok) return;
            try
            {
                // The border is never shown on screen, so it is measured and arranged against the
                // printable area less 10 units to give it a size before PrintVisual. Print errors
                // are swallowed.
                var sz = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight - 10);
                brdMain.Measure(sz);
                brdMain.Arrange(new Rect(0, 0, sz.Width, sz.Height));
                printDialog.PrintVisual(brdMain, "");
            }
            catch { }
        }

        private void CreateBooksGrid(OperResults result,IEnumerable<Book> books)
        {
            // An empty group adds nothing, not even its header.
            if (books.Count() == 0) return;
            var g = new Grid();
            var tb = new TextBlock
            {
                Text = result == OperResults.Ok ? (string)Application.Current.Resources["Successfully"] : (string)Application.Current.Resources["Error"],
                Margin = new Thickness(3),
                FontWeight = FontWeights.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontStyle = FontStyles.Italic
            };
            // The header box has a thicker top edge of 2 to mark the start of a group.
            var brd = new Border { BorderThickness = new Thickness(1, 2, 1, 1), BorderBrush = Brushes.Black };
            g.Children.Add(brd);
            g.Children.Add(tb);
            Elements.Children.Add(g);
            var isFirst = true;
            foreach (var book in books)
            {
                var gr = new Grid();
                gr.RowDefinitions.Add(new RowDefinition());
                gr.RowDefinitions.Add(new RowDefinition());
                tb = new TextBlock
                {
                    Text = book.BookName,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight=FontWeights.Medium,
                    Margin = new Thickness(7,3,7,1)
                };
                gr.Children.Add(tb);
                tb = new TextBlock
                {
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(7,3,7,3)
                };
                Grid.SetRow(tb, 1);
                string s = "";
                // The inventory line appears only when the number is not empty.
                if (book.InvNumber != string.Empty)
                    s += (string)Application.Current.Resources["InventoryNumber"] + " : " + book.InvNumber;
                // Only successful takes and renewals get a due date: today plus DateReturnCount or
                // DateRenewCount days, for example today plus 14. Returns and failed books show no
                // date.
                if (result == OperResults.Ok)
                {
                    if (_isRenew) //продление
                        s += Environment.NewLine + ((string) Application.Current.Resources["ReturnBefore"]) +": "+DateTime.Now.AddDays(Params.DateRenewCount).ToString("dd.MM.yyyy");
                    else if (!_isReturn) //выдача
                        s += Environment.NewLine + ((string) Application.Current.Resources["ReturnBefore"]) +": "+DateTime.Now.AddDays(Params.DateReturnCount).ToString("dd.MM.yyyy");
                }
                tb.Text = s;
                gr.Children.Add(tb);

                // Only the first book gets a top edge, and each later box relies on the bottom
                // edge of the one above so lines are not doubled. The border spans both rows of
                // the book.
                brd = new Border { BorderThickness = new Thickness(1, isFirst ? 1 : 0, 1, 1), BorderBrush = Brushes.Black };
                gr.Children.Add(brd);
                Grid.SetRowSpan(brd, 2);
                isFirst = false;
                Elements.Children.Add(gr);
            }
        }
    }
}
