/*
 * A symbols page of the on-screen keyboard that, when Params.UseIE is set, types into an embedded
 * Internet Explorer window by sending Win32 messages to its handle. The handle is looked up in the
 * constructor by walking child windows under a top-level window titled Login. Shift swaps button
 * captions between two 16-character sets, and a page button swaps the frame back to a letters page
 * for the last language.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Windows.Threading;
using System.Text;

namespace RfidStation
{
	/// <summary>
	/// Логика взаимодействия для PageDigits.xaml
	/// </summary>
	public partial class PageDigits : Page
	{
		public KeyBoard Board;

		// Импортированная функция SendMessage из библиотеки User32.dll x86 
		[System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "SendMessage")]
		public static extern int SendMessage(IntPtr hWnd, int uMsg, int wParam,
											  string lParam);
		// Импортированная функция FindWindowEx из библиотеки User32.dll x86
		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
		static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter,
											   string className, string windowTitle);
		// Импортированная функция FindWindow из библиотеки User32.dll x86
		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
		static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		/// <summary>
		/// Stays IntPtr.Zero when UseIE is off or the chain of FindWindowEx lookups finds nothing.
		/// </summary>
		private readonly IntPtr _hwndBrowser;

		public PageDigits()
		{
			InitializeComponent();
			// Field initializers run before the constructor body, so _firstView is already filled
			// here.
			LoadCaptions(_firstView);
			if (Params.UseIE)
			{
				var hwnd = FindWindow(null, @"Login");
				var hwndShell = FindWindowEx(hwnd, IntPtr.Zero, @"Shell Embedding", null);
				var hwndShellDoc = FindWindowEx(hwndShell, IntPtr.Zero, @"Shell DocObject View", null);
				_hwndBrowser = FindWindowEx(hwndShellDoc, IntPtr.Zero, @"Internet Explorer_Server", null);
			}
		}

		private int _currentDigits;
		/// <summary>
		/// Each button's Tag is an index into these arrays, so tags must lie in 0 to 15.
		/// </summary>
		private readonly char[] _firstView = { '`', '@', '#', '$', '%', '^', '&', '*', '(', ')', '-', '=', '\\', '{', '}', '\'' };
		private readonly char[] _secondView = { '~', '"', '№', ';', '%', ':', '?', '*', '(', ')', '_', '+', '|', '[', ']', '/' };

		public string LastLang;

		private void btnShift_Click_1(object sender, RoutedEventArgs e)
		{
			LoadCaptions(_currentDigits == 0 ? _secondView : _firstView);
			// Toggles between 0 and 1: Math.Abs(0 - 1) is 1 and Math.Abs(1 - 1) is 0.
			_currentDigits = Math.Abs(_currentDigits - 1);
		}

		private void LoadCaptions(char[] chars)
		{
			foreach (var c in grdMainDigits.Children)
			{
				var btn = c as Button;
				if ((btn != null) && (btn.Tag != null))
				{
					int tag = Convert.ToInt32(((string)btn.Tag));
					btn.Content = chars[tag].ToString();
				}
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (Params.UseIE)
			{
				var btn = sender as Button;
				if (btn == null)
					return;

				// 258 is WM_CHAR; each byte of the caption in the default ANSI code page is sent
				// as one character.
				foreach (var t in Encoding.Default.GetBytes((string)btn.Content))
				{
					SendMessage(_hwndBrowser, 258, t, null);
				}
			}
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			if (Params.UseIE)
			{
				// 0x0100 is WM_KEYDOWN with virtual key 8 (Backspace), as on the letters pages.
				SendMessage(_hwndBrowser, 0x0100, 8, null);
			}
		}

		private void btnEnter_Click_1(object sender, RoutedEventArgs e)
		{
			if (Params.UseIE)
			{
				// Enter is typed as WM_CHAR 13 (carriage return).
				SendMessage(_hwndBrowser, 0x102, 13, null);
			}
		}

		private void btnClose_Click_1(object sender, RoutedEventArgs e)
		{
			Board.Close();
		}

		private void btnShowDigits_Click_1(object sender, RoutedEventArgs e)
		{
			// Only "rus" selects the Russian letters page; any other value, including null, gives
			// PageLetters.
			if (LastLang == "rus")
			{
				Board.frmKeys.Content = new PageLettersRus() {Board = Board};
			}
			else
			{
				Board.frmKeys.Content = new PageLetters() {Board = Board};
			}
		}
	}
}
