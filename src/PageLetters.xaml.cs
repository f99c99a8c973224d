/*
 * Code-behind for an on-screen Latin-letter keyboard page hosted in a KeyBoard frame. When
 * Params.UseIE is set, each key press walks from a top-level window titled "Login" down through
 * the embedded Internet Explorer child windows and sends Win32 character or key-down messages
 * directly to the innermost browser window. A three-state shift (off, one-shot, caps) lives in
 * ShiftState, whose setter recases every letter button in grdMainLetters, and letter keys drop the
 * one-shot state after typing. Other buttons close the board or replace the frame content with the
 * digits or Russian page, handing over the same Board reference.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace RfidStation
{
    /// <summary>
    /// Логика для PageLetters.xaml
    /// </summary>


    public partial class PageLetters : Page
    {
        #region Внутренние поля
        /// <summary>
        /// Owning keyboard window; whoever creates the page must assign it before the close, digits
        /// or language buttons are used, because those handlers dereference it.
        /// </summary>
        public KeyBoard Board;

        #endregion

        #region напрямую Посылка сообщения окну в котором лежит браузер
        /// <summary>
        /// Declared with a string lParam, but every call here passes null, so only the message code
        /// and wParam carry data.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern Int32 SendMessage(IntPtr hWnd, int uMsg, int wParam, String lParam);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, string windowTitle);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion напрямую

        /// <summary>
        /// Handles of the chain Login, Shell Embedding, Shell DocObject View, Internet
        /// Explorer_Server; they are looked up again on every key press, so a reopened Login window
        /// is found afresh, and FindWindowEx yields IntPtr.Zero at any link that is not found.
        /// </summary>
        private System.IntPtr hwnd;
        private System.IntPtr hwndShell;
        private System.IntPtr hwndShellDoc;
        private System.IntPtr hwndBrowser;

        #region Свойства (описания в xaml не заходили)
        private ShiftStates shiftState;
        /// <summary>
        /// Shift button border brush and thickness as loaded from XAML, captured in the constructor
        /// so the setter can restore them after the caps highlight is removed.
        /// </summary>
        private Brush btnStyle;
        private Thickness btnThickness;




        #endregion Свойства (описания в xaml не заходили)


        enum ShiftStates
        {
            None,   //обычное состояние
            Pressed, //нажата, один символ
            Caps //caps-lock
        }

        /// <summary>
        /// Any state other than Caps first restores the default shift border, while Caps keeps the
        /// highlight that the double-click handler draws. None lowercases the string content of
        /// each letter button, and Pressed or Caps uppercases it; for example "a" becomes "A" on
        /// Pressed and returns to "a" on None.
        /// </summary>
        private ShiftStates ShiftState
        {
            get { return shiftState; }
            set
            {
                if (value != ShiftStates.Caps)
                {
                    btnShift.BorderBrush = btnStyle;
                    btnShift.BorderThickness = btnThickness;

                }
                switch (value)
                {
                    case ShiftStates.None:
                        this.shiftState = value;
                        imgShift.Fill = Brushes.Black;
                        foreach (var child in grdMainLetters.Children)
                        {
                            if (child is Button)
                            {
                                Button b = child as Button;
                                if (b.Content is string)
                                {
                                    string s = b.Content as string;
                                    // A letter button is one whose text starts with a letter;
                                    // "Enter" also starts with one, so it is excluded by name to
                                    // keep its label intact.
                                    if (s != "Enter" && Char.IsLetter(s, 0))
                                        b.Content = s.ToLower();
                                }

                            }
                        }
                        break;
                    case ShiftStates.Pressed:
                    case ShiftStates.Caps:
                        this.shiftState = value;
                        imgShift.Fill = Brushes.Aqua;
                        foreach (var child in grdMainLetters.Children)
                        {
                            if (child is Button)
                            {
                                Button b = child as Button;
                                if (b.Content is string)
                                {
                                    string s = b.Content as string;
                                    if (s != "Enter" && Char.IsLetter(s, 0))
                                        b.Content = s.ToUpper();
                                }

                            }
                        }

                        break;
                }


            }
        }




        public PageLetters()
        {
            InitializeComponent();
            // Read after InitializeComponent, once the XAML values exist.
            btnStyle = this.btnShift.BorderBrush;
            btnThickness = this.btnShift.BorderThickness;

        }
        /// <summary>
        /// Shared handler for letter keys; it sends the button's current text, so the casing
        /// applied by ShiftState decides which character is typed.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (Params.UseIE)
            {
                hwnd = FindWindow(null, "Login");
                hwndShell = FindWindowEx(hwnd, IntPtr.Zero, "Shell Embedding", null);

                hwndShellDoc = FindWindowEx(hwndShell, IntPtr.Zero, "Shell DocObject View", null);
                hwndBrowser = FindWindowEx(hwndShellDoc, IntPtr.Zero, "Internet Explorer_Server", null);

                var b = (sender as Button);
                // Encoding.Default yields bytes in the system code page, and each byte goes out as
                // its own WM_CHAR (0x102) with the byte as the character code; for example "A"
                // becomes one message carrying 65.
                var vkey = Encoding.Default.GetBytes((string)(b.Content));
                for (int i = 0; i < vkey.Length; i++)
                {
                    SendMessage(hwndBrowser, 0x102, vkey[i], null);

                }

                // The one-shot shift ends after a single key, while Caps stays until Shift is
                // clicked.
                if (this.ShiftState == ShiftStates.Pressed)
                {
                    this.ShiftState = ShiftStates.None;

                }
            }
            else
            {
                // With no browser the key types nothing, but the one-shot shift is still cleared.
                if (this.ShiftState == ShiftStates.Pressed)
                {
                    this.ShiftState = ShiftStates.None;

                }

            }
        }


        /// <summary>
        /// Backspace: sends WM_KEYDOWN (0x100) with virtual key 8 (VK_BACK); no key-up message is
        /// sent.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (Params.UseIE)
            {
                hwnd = FindWindow(null, "Login");
                hwndShell = FindWindowEx(hwnd, IntPtr.Zero, "Shell Embedding", null);

                hwndShellDoc = FindWindowEx(hwndShell, IntPtr.Zero, "Shell DocObject View", null);
                hwndBrowser = FindWindowEx(hwndShellDoc, IntPtr.Zero, "Internet Explorer_Server", null);
                SendMessage(hwndBrowser, 0x0100, 8, null);
            }

        }

        /// <summary>
        /// A single click moves None to Pressed, and Pressed or Caps back to None; Handled stops
        /// the routed event from bubbling further.
        /// </summary>
        private void btnShift_Click_1(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            switch (this.ShiftState)
            {
                case ShiftStates.None:
                    {
                        this.ShiftState = ShiftStates.Pressed;
                        break;
                    }
                case ShiftStates.Pressed:
                case ShiftStates.Caps:
                    {
                        this.ShiftState = ShiftStates.None;
                        break;
                    }
            }

        }

        /// <summary>
        /// Double click locks caps. The border is drawn here after the setter runs, because the
        /// setter only leaves the border alone for Caps and does not draw it.
        /// </summary>
        private void btnShift_MouseDoubleClick_1(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (this.ShiftState != ShiftStates.Caps)
                this.ShiftState = ShiftStates.Caps;
            this.btnShift.BorderBrush = Brushes.Aqua;
            this.btnShift.BorderThickness = new Thickness(2);
        }

        /// <summary>
        /// Enter is sent as WM_CHAR with character 13, a carriage return.
        /// </summary>
        private void btnEnter_Click_1(object sender, RoutedEventArgs e)
        {
            if (Params.UseIE)
            {
                hwnd = FindWindow(null, "Login");
                hwndShell = FindWindowEx(hwnd, IntPtr.Zero, "Shell Embedding", null);

                hwndShellDoc = FindWindowEx(hwndShell, IntPtr.Zero, "Shell DocObject View", null);
                hwndBrowser = FindWindowEx(hwndShellDoc, IntPtr.Zero, "Internet Explorer_Server", null);
                SendMessage(hwndBrowser, 0x102, 13, null);
            }


        }

        private void btnClose_Click_1(object sender, RoutedEventArgs e)
        {
            Board.Close();
        }

        /// <summary>
        /// Replaces the frame content with a new digits page, tagged "eng" and given the same
        /// Board, so this page stops being shown.
        /// </summary>
        private void btnShowDigits_Click_1(object sender, RoutedEventArgs e)
        {
            PageDigits p = new PageDigits();
            p.Board = this.Board;
            p.LastLang = "eng";
            this.Board.frmKeys.Content = p;
        }

        /// <summary>
        /// Each switch builds a fresh PageLettersRus, so the current shift state is not carried
        /// over.
        /// </summary>
        private void btnChangeLan_Click_1(object sender, RoutedEventArgs e)
        {
            PageLettersRus p = new PageLettersRus();
            p.Board = this.Board;


            this.Board.frmKeys.Content = p;
        }

    }
}
