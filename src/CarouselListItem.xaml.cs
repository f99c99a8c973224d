/*
 * Builds the display of one RSS item: the constructor passes the item through ItemsSorce, which
 * calls SetDataToUI to fill the title, description and publication time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SimpleRss;

namespace RfidStation
{
	public partial class CarouselListItem
	{
		public RssItem Item;
		private string title;
		private string shortDescription;
		private string description;
		public Brush Background{get { return brdMain.Background; } set { brdMain.Background = value; }}

		public object ItemsSorce
		{
			set
			{
				// Null or any object that is not an RssItem is ignored, leaving the current item
				// and text unchanged.
				if ((value is RssItem) && value != null)
				{
					Item = value as RssItem;
					SetDataToUI();
				}
			}
			get
			{
				return Item;
			}
		}

		public CarouselListItem(RssItem item)
		{
			InitializeComponent();

			ItemsSorce = item;
		}

		private void SetDataToUI()
		{
			title = (Item.Title);
			var d = Item.Description;

			// Drops leading line breaks: a newline at index 0, or at 1 after a carriage return,
			// removes the first character, so "\r\n\r\nText" becomes "Text" in four passes.
			while (true)// простите пожалуйста
			{
				int n = d.IndexOf("\n");
				if (n == 1 && d[0] == '\r' || n == 0)
				{
					d = d.Remove(0, 1);
					continue;
				}
				break;
			}

			shortDescription = d;
			description = d;

			// An empty description shows a fixed prompt instead, so the centre slot still has text
			// to click.
			if (description == "")
			{
				description = "Нажмите, чтобы узнать подробнее...";
			}

			if (Item.Link != "")
			{
				txtDescription.TextDecorations = TextDecorations.Underline;
			}

			// Text over 174 characters is cut to its first 171 plus three dots, giving 174.
			if (d.Length > 174)
			{
				shortDescription = d.Remove(171) + "...";
			}

			txtTitle.Text = title;
			txtDescription.Text = description;
			txtDatetimePublished.Text = Item.DateCreated.ToString(@"dd.MM.yyyy HH:mm");
		}
	}
}
