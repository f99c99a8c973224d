/*
 * An on-screen keyboard window that sits 10 units below an owner window, follows it when it moves
 * and closes when it closes, hosting a letters page in frmKeys.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RfidStation.Utils.Enums;

namespace RfidStation
{
	public partial class KeyBoard : Window
	{

		public Window wnd;
		public KeyBoard()
		{
			InitializeComponent();
		}

		private void wnd_Closing(object sender, CancelEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Picks PageLettersRus for Ru and PageLetters otherwise; a call with only a window binds
		/// to the one-argument constructor, which C# prefers over filling an optional parameter.
		/// </summary>
		public KeyBoard(Window w, Languages lang = Languages.En)
		{
			InitializeComponent();


			wnd = w;
			wnd.Closing += wnd_Closing;
			wnd.LocationChanged += new EventHandler(wnd_LocationChanged);
			if (lang == Languages.Ru)
			{
				var p = new PageLettersRus();
				p.Board = this;
				frmKeys.Content = p;
			}
			else
			{
				var p = new PageLetters();
				p.Board = this;
				frmKeys.Content = p;
			}
			this.Top = w.Top + w.Height + 10;
			this.Left = w.Left;

		}

		public KeyBoard(Window w)
		{
			InitializeComponent();


			wnd = w;
			wnd.Closing += wnd_Closing;
			wnd.LocationChanged += new EventHandler(wnd_LocationChanged);
			var p = new PageLetters();
			p.Board = this;
			frmKeys.Content = p;
			this.Top = w.Top + w.Height + 10;
			this.Left = w.Left;

		}

		void wnd_LocationChanged(object sender, EventArgs e)
		{
			this.Top = wnd.Top + wnd.Height + 10;
			this.Left = wnd.Left;
		}

		private void Window_Unloaded(object sender, RoutedEventArgs e)
		{
			// Forces a full collection of every generation when the window unloads.
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
		}
	}
}
