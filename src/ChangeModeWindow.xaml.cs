/*
 * Modal dialog for choosing the station's work mode; the Full and Contactless buttons set
 * SelectedMode and close it with true, Cancel closes it with false.
 */
using System.Windows;
using RfidStation.Resources.Enums;

namespace RfidStation
{
    /// <summary>
    /// Выбор режима работы станции по карте доступа
    /// </summary>
    public partial class ChangeModeWindow
    {
        /// <summary>
        /// Выбранный режим; до выбора - текущий
        /// </summary>
        public WorkMode SelectedMode { get; private set; }

        public ChangeModeWindow()
        {
            InitializeComponent();
            SelectedMode = Params.WorkMode;
        }

        private void BtnFull_Click(object sender, RoutedEventArgs e)
        {
            SelectMode(WorkMode.Full);
        }

        private void BtnContactless_Click(object sender, RoutedEventArgs e)
        {
            SelectMode(WorkMode.Contactless);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void SelectMode(WorkMode mode)
        {
            SelectedMode = mode;
            // Setting DialogResult closes the window and becomes the value ShowDialog returns, so
            // the caller reads SelectedMode after it.
            DialogResult = true;
        }
    }
}
