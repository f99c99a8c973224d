/*
 * Code-behind for the Cyrillic counterpart of the letter keyboard page, with the same three-state
 * shift logic and the same navigation. When Params.UseIE is set, the constructor switches the
 * input language to ru-RU and looks up the Login to Internet Explorer window chain once, and every
 * key then reuses the cached hwndBrowser. Letter keys post a single WM_CHAR taken from the first
 * byte of the button text in the system code page, while backspace and Enter are sent with
 * SendMessage, which waits for the window to handle them.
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
    /// Логика для PageLettersRus.xaml
    /// </summary>


    public partial class PageLettersRus : Page
    {
        #region Внутренние поля
        /// <summary>
        /// Owning keyboard window; the creator must set it before the close, digits or language
        /// buttons are used.
        /// </summary>
        public KeyBoard Board;

        #endregion

        #region Посылка сообщения окну в котором лежит браузер
        [DllImport("User32.dll")]
        public static extern Int32 SendMessage(IntPtr hWnd, int uMsg, int wParam, String lParam);
        /// <summary>
        /// PostMessage queues the message and returns at once, without waiting for the browser to
        /// process it as SendMessage does; letter keys use it.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern Int32 PostMessage(IntPtr hWnd, int uMsg, int wParam, String lParam);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, string windowTitle);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        #endregion

        /// <summary>
        /// Filled only in the constructor, so if the Login window is absent at that moment these
        /// stay IntPtr.Zero for the life of the page.
        /// </summary>
        private System.IntPtr hwnd;
        private System.IntPtr hwndShell;
        private System.IntPtr hwndShellDoc;
        private System.IntPtr hwndBrowser;

        #region Свойства (как описания в xaml не заходили)
        private ShiftStates shiftState;
        /// <summary>
        /// Default shift border, saved so the setter can remove the caps highlight.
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
        /// Same rules as the Latin page: non-Caps states restore the border, None lowercases and
        /// Pressed or Caps uppercase every button whose text starts with a letter, except "Enter".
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




        public PageLettersRus()
        {
            InitializeComponent();
            btnStyle = this.btnShift.BorderBrush;
            btnThickness = this.btnShift.BorderThickness;
            if (Params.UseIE)
            {
                // Makes ru-RU the current input language through the Windows Forms InputLanguage
                // API before the window handles are looked up.
                System.Windows.Forms.InputLanguage.CurrentInputLanguage = System.Windows.Forms.InputLanguage.FromCulture(new System.Globalization.CultureInfo("ru-RU"));
                hwnd = FindWindow(null, "Login");
                hwndShell = FindWindowEx(hwnd, IntPtr.Zero, "Shell Embedding", null);

                hwndShellDoc = FindWindowEx(hwndShell, IntPtr.Zero, "Shell DocObject View", null);
                hwndBrowser = FindWindowEx(hwndShellDoc, IntPtr.Zero, "Internet Explorer_Server", null);
            }

        }
        /// <summary>
        /// Only the first byte of the encoded text is posted, so a key whose text encodes to
        /// several bytes sends just its first one. Unlike the Latin page, the one-shot shift is
        /// left unchanged when Params.UseIE is off.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (Params.UseIE)
            {
                var b = (sender as Button);
                var vkey = Encoding.Default.GetBytes((string)(b.Content));
                
                PostMessage(hwndBrowser, 0x0102, vkey[0], null);
                if (this.ShiftState == ShiftStates.Pressed)
                {
                    this.ShiftState = ShiftStates.None;
                
                }
            }
        }


        /// <summary>
        /// Backspace as WM_KEYDOWN with virtual key 8, sent to the handle cached by the
        /// constructor.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (Params.UseIE)
                SendMessage(hwndBrowser, 0x0100, 8, null);

        }

        /// <summary>
        /// Click moves None to Pressed, and Pressed or Caps back to None; Handled stops bubbling.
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
        /// Double click sets Caps, then draws the highlight border that the setter leaves in place
        /// only for Caps.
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
        /// Enter as WM_CHAR carrying character 13, sent to the cached browser handle.
        /// </summary>
        private void btnEnter_Click_1(object sender, RoutedEventArgs e)
        {
            if (Params.UseIE)
                SendMessage(hwndBrowser, 0x0102, 13, null);


        }

        private void btnClose_Click_1(object sender, RoutedEventArgs e)
        {
            Board.Close();
        }

        /// <summary>
        /// Opens a new digits page tagged "rus" and passes on the same Board.
        /// </summary>
        private void btnShowDigits_Click_1(object sender, RoutedEventArgs e)
        {
            PageDigits p = new PageDigits();
            p.Board = this.Board;
            p.LastLang = "rus";
            this.Board.frmKeys.Content = p;
        }


        /// <summary>
        /// Builds a fresh Latin page, so the shift state starts over and the input language set in
        /// this constructor is not changed back here.
        /// </summary>
        private void btnChangeLan_Click_1(object sender, RoutedEventArgs e)
        {
            PageLetters p = new PageLetters();
            p.Board = this.Board;


            this.Board.frmKeys.Content = p;
        }

    }
}
