/*
 * Shows a list of RSS items as a carousel of three slots, with the selected item's view in
 * vbCenter and its neighbours in vbLeft and vbRight. FirstLoad builds one CarouselListItem per
 * item into _carItems whenever the list is set or the control loads, and ScrollTo fills the slots
 * from that map. Clicks on the side slots step the selection by one, and a click on the centre
 * raises ItemClick with the item's link. SelectedIndex is the shared position that ScrollTo writes
 * and the click handlers read.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using SimpleRss;

namespace RfidStation
{
	/// <summary>
	/// Логика взаимодействия для CarouselList.xaml
	/// </summary>
	public partial class CarouselList : UserControl
	{
		public delegate void ItemClickEventHandler(object sender, string url);
		/// <summary>
		/// Raised from a centre click only when the shown item is underlined; the url passed is
		/// Items[SelectedIndex].Link.
		/// </summary>
		public event ItemClickEventHandler ItemClick;
		private void OnItemClick(object sender, string url)
		{
			if (ItemClick != null)
			{
				ItemClick(sender, url);
			}
		}

		/// <summary>
		/// One view per item, keyed by the item object; rebuilt by FirstLoad and resized on every
		/// size change.
		/// </summary>
		readonly Dictionary<RssItem, CarouselListItem> _carItems = new Dictionary<RssItem, CarouselListItem>();
		private int _selectedIndex = -1;
		/// <summary>
		/// Setting this only stores the number; the slots are redrawn only by ScrollTo.
		/// </summary>
		public int SelectedIndex { get { return _selectedIndex; } set { _selectedIndex = value; } }
		public RssItem SelectedItem
		{
			get
			{
				if (SelectedIndex >= 0 && Items.Count > SelectedIndex)
				{
					return Items[SelectedIndex];
				}
				else
				{
					return null;
				}

			}
			set
			{
				// Null is ignored, and an item not in Items changes nothing because ScrollTo finds
				// no index for it.
				if (value != null)
				{
					ScrollTo(value);
				}
			}
		}

		public List<RssItem> Items;

		public CarouselList()
		{
			InitializeComponent();

		}

		public List<RssItem> ItemsSource
		{
			set
			{
				Items = value;
				FirstLoad();
			}
		}

		private void CarouselList_Loaded(object sender, RoutedEventArgs e)
		{
			// Runs again after load so the views are rebuilt with sizes taken from the laid-out
			// cdElement and grd.
			FirstLoad();
		}

		private void FirstLoad()
		{
			// Views of an earlier list are dropped; no list or an empty one also empties the three
			// slots, so no stale item stays shown or clickable.
			_carItems.Clear();
			if (Items == null || Items.Count == 0)
			{
				vbLeft.Child = vbRight.Child = vbCenter.Child = null;
				SelectedIndex = -1;
				return;
			}

			try
			{
				foreach (RssItem item in Items)
				{
					CarouselListItem carItem = new CarouselListItem(item)
					{
						HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
						VerticalAlignment = System.Windows.VerticalAlignment.Center,
						Width = cdElement.ActualWidth,
						Height = grd.ActualHeight,
						Background = new SolidColorBrush(new Color { R = 0, G = 32, B = 80, A = 100 })
					};

					_carItems[item] = carItem;
				}

				ScrollTo(Items[0]);
				SelectedIndex = 0;
			}
			catch
			{
			}
		}

		private void SetLeft(CarouselListItem item)
		{
			vbLeft.Child = item;
		}

		private void SetRight(CarouselListItem item)
		{
			vbRight.Child = item;
		}

		private void SetCenter(CarouselListItem item)
		{
			vbCenter.Child = item;
		}

		public void ScrollTo(RssItem item)
		{
			int n = -1;
			for (int i = 0; i < Items.Count; i++)
			{
				// Matches the object itself, so items with equal titles stay apart.
				if (Items[i] == item)
				{
					n = i;
					break;
				}
			}

			if (n == -1)
				return;

			vbLeft.Child =
				vbRight.Child =
					vbCenter.Child = null;

			SelectedIndex = n;

			if (!_carItems.ContainsKey(item))
				return;

			SetCenter(_carItems[item]);

			// Example with five items: n = 0 fills only the right slot with item 1, n = 2 shows
			// items 1 and 3 at the sides, n = 4 fills only the left slot with item 3; a single
			// item fills only the centre.
			if (n == 0)
			{
				if (Items.Count > 1)
					SetRight(_carItems[Items[n + 1]]);
			}
			else if (n < Items.Count - 1)
			{
				SetLeft(_carItems[Items[n - 1]]);
				SetRight(_carItems[Items[n + 1]]);
			}

			else if (Items.Count > 1)
				SetLeft(_carItems[Items[n - 1]]);

		}

		private void VbRightMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (SelectedIndex < Items.Count - 1)
				ScrollTo(Items[SelectedIndex + 1]);
		}

		private void VbLeftMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (SelectedIndex > 0)
				ScrollTo(Items[SelectedIndex - 1]);
		}

		private void VbCenterMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (vbCenter.Child == null)
				return;

			var carItem = vbCenter.Child as CarouselListItem;
			if (carItem == null)
				return;

			// The underline is set by CarouselListItem only when the item's Link is not empty.
			if (carItem.txtDescription.TextDecorations == TextDecorations.Underline)
			{
				OnItemClick(carItem, Items[SelectedIndex].Link);
				return;
			}
		}

		private void UserControl_SizeChanged_1(object sender, SizeChangedEventArgs e)
		{
			foreach (CarouselListItem carItem in _carItems.Values)
			{
				carItem.Width = cdElement.ActualWidth;
				carItem.Height = grd.ActualHeight;
			}
		}
	}
}
