/*
 * A five-star rating control: Value stores the chosen count as a dependency property, raises
 * PropertyChanged and redraws the stars. Hovering a star previews that many stars in the focused
 * look, leaving the grid restores the stored Value, and clicking a star stores its number. Each
 * star is a Viewbox in grdStars whose Tag gives its position, wrapped in a Star that swaps among
 * three canvases.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace RfidStation
{
	/// <summary>
	/// Логика взаимодействия для imTheSuperStar.xaml
	/// </summary>
	public partial class ImTheSuperStar : System.ComponentModel.INotifyPropertyChanged
	{
		public int Value
		{
			set
			{
				SetValue(ValueProperty, value);

				if (this.PropertyChanged != null)
					PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Value"));

				DrawStars(value, StarState.On);
			}

			get
			{
				return (int)GetValue(ValueProperty);
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		public static readonly DependencyProperty ValueProperty = System.Windows.DependencyProperty.Register("Value", typeof(int), typeof(ImTheSuperStar));
		private Dictionary<int, Star> _stars = new Dictionary<int, Star>();

		public ImTheSuperStar()
		{
			InitializeComponent();

			// Tags must parse as integers and, for DrawStars, cover 1 to 5; a duplicate tag makes
			// Add throw.
			foreach (var child in grdStars.Children)
			{
				if (child is Viewbox)
				{
					var viewbox = (Viewbox)child;
					_stars.Add(int.Parse(viewbox.Tag.ToString()), new Star(viewbox));
				}
			}

			// Draws all five stars off at start.
			Value = 0;
		}

		private void DrawStars(int count, StarState state)
		{
			// Example: count 3 turns stars 5 and 4 off and stars 1 to 3 to the given state; count
			// 0 turns all five off.
			for (int i = 5; i > count; i--)
			{
				_stars[i].ChangeState(StarState.Off);
			}


			for (int i = 1; i <= count; i++)
			{
				_stars[i].ChangeState(state);
			}
		}

		private void Viewbox_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			var viewbox = (Viewbox)sender;
			DrawStars(int.Parse(viewbox.Tag.ToString()), StarState.Focused);
		}

		private void Viewbox_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			var viewbox = (Viewbox)sender;
			Value = int.Parse(viewbox.Tag.ToString());
		}

		private void grdStars_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			DrawStars(Value, StarState.On);
		}

		class Star
		{
			Viewbox box;
			StarState state;
			Canvas cnvOn, cnvOff, cnvFocused;

			public Star(Viewbox box)
			{
				this.box = box;
				LoadCanvases();
			}

			private Canvas LoadCanvas(string fileName)
			{
				// Each Star loads its own three canvases, since one WPF element can be the child
				// of only one parent.
				System.IO.Stream xamlStream = Application.GetResourceStream(new Uri("pack://application:,,,/RfidStation;component/Resources/Components/" + fileName)).Stream;
				System.Windows.Markup.ParserContext pc = new System.Windows.Markup.ParserContext();
				// Supplies the default WPF namespace and the x prefix to the parser, so the
				// resource markup can use them without declaring them.
				pc.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
				pc.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");


				using (xamlStream)
					return (Canvas)System.Windows.Markup.XamlReader.Load(xamlStream, pc);
			}

			private void LoadCanvases()
			{
				cnvOn = LoadCanvas("StarOn.txt");
				cnvOff = LoadCanvas("StarOff.txt");
				cnvFocused = LoadCanvas("StarFocused.txt");
			}

			public void ChangeState(StarState st)
			{
				try
				{
					// Cleared first, so a state outside the three cases leaves the box empty.
					box.Child = null;
					switch (st)
					{
						case StarState.Off:
							box.Child = cnvOff;
							break;
						case StarState.On:
							box.Child = cnvOn;
							break;
						case StarState.Focused:
							box.Child = cnvFocused;
							break;
					}
					state = st;
				}
				catch { }
			}
		}

		enum StarState
		{
			Off,
			On,
			Focused
		}
	}
}
