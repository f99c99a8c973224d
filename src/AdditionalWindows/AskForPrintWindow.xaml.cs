using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RfidStation.AdditionalWindows
{
    /// <summary>
    /// окно с вопросом о печати
    /// </summary>
    public partial class AskForPrintWindow
    {
        #region Поля

        /// <summary>
        /// дт для таймера ожидания
        /// </summary>
        private DispatcherTimer tmrTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// таблица с книгами
        /// </summary>
        private BindingList<Book> _books;

        /// <summary>
        /// родительский
        /// </summary>
        private MainWindow parent;

        #endregion

        /// <inheritdoc />
        public AskForPrintWindow(BindingList<Book> books, MainWindow owner)
        {
            InitializeComponent();
            
            // This list is what the Print button sends to PrintOperPage.
            _books = books;

            parent = owner;

            // Subscribed here and unsubscribed in Window_Unloaded.
            tmrTimeout.Tick += TmrTimeout_Tick;
        }

        #region Обработчики событий

        /// <summary>
        /// обработчик срабатывания таймаута
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TmrTimeout_Tick(object sender, EventArgs e)
        {
            // Closes the question unattended after 60 seconds without printing.
            Close();
        }

        /// <summary>
        /// обработчик нажатия на "отмена"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancelPrint_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// обработчик нажатия кнопки "напечатать"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            // собственно печать
            new PrintOperPage(_books, string.Empty, string.Empty, parent, true, false);

            // задержка, чтобы принтер успел выдать задание
            await Task.Delay(500);

            // закрыть с отпечатанным документом
            Close();
        }

        /// <summary>
        /// обработчик выгрузки окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                tmrTimeout.Stop();
                // Unsubscribing drops the timer's reference to this window once it closes; errors
                // are ignored so closing never fails.
                tmrTimeout.Tick -= TmrTimeout_Tick;
            }
            catch { }
        }

        /// <summary>
        /// обработчик загрузки окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // запуск таймера ожидания
            tmrTimeout.Start();
        }

        #endregion
    }
}
