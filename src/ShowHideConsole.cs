/*
 * Toggles a console window for the process as a WPF command that can always run: the first call
 * with no console creates one and points Console.Out at it, and each later call flips between
 * showing and hiding it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace RfidStation
{
    /// <summary>
    /// Показывает или прячет окно консоли, в которое рабочие потоки пишут через Console.WriteLine
    /// </summary>
    public class ShowHideConsole : ICommand
    {
        /// <summary>
        /// Values of the Win32 nCmdShow argument: SW_HIDE and SW_SHOW.
        /// </summary>
        private const int SwHide = 0;
        private const int SwShow = 5;

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private bool _isShown;

        public event EventHandler CanExecuteChanged
        {
            // Empty because CanExecute never changes.
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            try
            {
                var handle = GetConsoleWindow();
                if (handle == IntPtr.Zero)
                {
                    // Консоль создается при первом показе, вывод направляется в нее
                    AllocConsole();
                    // A new auto-flushing writer on standard output, so output goes to the new
                    // console and appears at once.
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                    _isShown = true;
                    return;
                }

                _isShown = !_isShown;
                ShowWindow(handle, _isShown ? SwShow : SwHide);
            }
            catch
            {
            }
        }
    }
}
