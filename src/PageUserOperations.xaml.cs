/*
 * Lets the user place books on the reader and then take or return them. Page_Loaded creates a
 * MainWorker and subscribes to its tag store. Added and Removed events, marshalled to the UI
 * thread, keep the grid's list in step with the tags that are present, with one row per BookId.
 * The do-it button checks that some book is eligible and computes a debt for returns. It then
 * hands the same worker to the take or return result page, and isContinue stops Unloaded from
 * disposing it. Otherwise Unloaded stops and disposes the worker.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RfidStation;
using RfidStation.Utils.Rfid;
using System.Timers;
using RfidStation.Utils.Enums;
namespace RfidStation
{
	public partial class PageUserOperations : UserControl
	{
		public enum Operations
		{
			Take,
			Return
		}

		private MainWindow parent;

		private Operations operationType;

		private BindingList<Book> books = new BindingList<Book>();

		private MainWorker worker;

		private bool isContinue;

		/// <summary>
		/// A one-shot prompt timer: it is started for each newly added book, and Tick stops it
		/// again.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer tmrTurnOnSounds = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromSeconds(3) };

		private void TmrTurnOnSounds_Tick(object sender, EventArgs e)
		{
			tmrTurnOnSounds.Stop();

			// The prompt plays only if books remain, since rows may have been removed or the list
			// nulled by unload during the delay.
			if (books != null && books.Count > 0)
				App.PlaySound(operationType == Operations.Return ? "PressReturn" : "PressTake");
		}

		private void PageUserOperations_Unloaded(object sender, RoutedEventArgs e)
		{
			// When isContinue is true the result page now uses the worker, so it must not be
			// stopped or disposed here.
			if (!isContinue)
			{
				try
				{
					worker.Stop();

					worker.Tagstore.Removed -= Tagstore_Removed;
					worker.Tagstore.Added -= Tagstore_Added;

					worker.Dispose();

					worker = null;

					books = null;
				}
				catch { }
			}

			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
		}

		public PageUserOperations(MainWindow owner, Operations operType)
		{
			InitializeComponent();
			parent = owner;
			operationType = operType;
			grdBooks.ItemsSource = books;
			this.Unloaded += PageUserOperations_Unloaded;
			this.tmrTurnOnSounds.Tick += TmrTurnOnSounds_Tick;
		}

		private void Tagstore_Added(TagInfo el)
		{
			this.Dispatcher.BeginInvoke(
				new Action(
					() =>
					{
						try
						{
							// Если нет такой книги в списке показываемых.
							if (books != null && !books.Any(b => b.BookId == el.Id)) 
							{
								var newItem = new Book()
								{
									BookName = el.Name,
									BookId = el.Id,
									Status = el.State,
									BookType = el.DocType,
									DateReturn = el.DateReturn,
									InvNumber = el.InvNumber,
									Owner = el.Owner,
								};

								// A rating is looked up only for takes, when ratings are allowed
								// and the book's status is not Load.
								if (Params.AllowRating && operationType == Operations.Take && newItem.Status != BookState.Load)
									newItem.BookRating = MainWindow.TelriRiaDb.GetBookRate(el.Id);

								books?.Add(newItem);
								tmrTurnOnSounds.Start();
							}
						}
						catch { }
					}));
		}

		private void Tagstore_Removed(TagInfo el)
		{
			this.Dispatcher.BeginInvoke(
				new Action(
					delegate
					{
						try
						{
							if (books == null)
								return;

							// Removes the first row with the matching id; deduplication on add
							// means there is at most one.
							for (int i = 0; i < books.Count; i++)
								if (books[i].BookId == el.Id) { books.RemoveAt(i); break; }
						}
						catch { }
					}));
		}

		private void BtnDoIt_Click(object sender, RoutedEventArgs e)
		{
			parent.UpdateUserSession();

			if (books == null)
				return;

			// && binds tighter than ||, so this returns silently unless some book is Available for
			// a take or CheckOut for a return.
			if ((!books.Any(b => b.Status == BookState.Available && operationType == Operations.Take
			  || b.Status == BookState.CheckOut && operationType == Operations.Return)))
				return;

			int debt = 0;
			if (operationType == Operations.Return)
			{
				debt = GetDebt();

				if (debt > 0)
				{
					// The max-debt message is chosen once the capped debt reaches MaxFine; %sum%
					// is replaced with the amount.
					string msg = (debt >= GlobalConfig.MaxFine ? GlobalConfig.UserMaxDebtMsg : GlobalConfig.UserDebtMsg).Replace("%sum%", debt.ToString());
					new ShareResult(true, false, msg).Show();

					// The return is blocked only if every checked-out book is at least one whole
					// day overdue; otherwise it goes ahead with debt > 0.
					if (books.Where(book => book.Status == RfidStation.Utils.Enums.BookState.CheckOut).All(book => (DateTime.Now - book.DateReturn).Days > 0))
						return;
				}
			}

			// Set before navigating, so this page's Unloaded handler leaves the worker alive for
			// the next page; this page stops taking its tag events.
			isContinue = true;
			// This page stops handling tag events before the worker passes to the result page.
			worker.Tagstore.Removed -= Tagstore_Removed;
			worker.Tagstore.Added -= Tagstore_Added;

			switch (operationType)
			{
				case Operations.Take:
					{
						var nextPage = new PageUserOperTakeResult(parent, worker);
						parent.frame.Content = nextPage;
						break;
					}

				case Operations.Return:
					{
						// debt > 0 becomes isIgnoreOverdueBooks for the return.
						var nextPage = new PageUserOperReturnResult(parent, worker, debt > 0);
						parent.frame.Content = nextPage;
						break;
					}
			}
		}

		private bool NeedShowErrorMsg
		{
			get
			{
				// A debt is charged only for returns, when the global config is in use and overdue
				// returns without payment are not allowed.
				return operationType == Operations.Return && Params.UseGlobalConfig && !GlobalConfig.AllowReturnOverdueBooksWithoutPay;
			}
		}

		/// <summary>
		/// Подсчитывает сумму долга.
		/// </summary>
		private int GetDebt()
		{
			if (!NeedShowErrorMsg)
				return 0;

			// Dates before 1990-01-01 count as 0 days, and Days truncates to whole days. Books 3
			// and 5 days overdue at OneDayCost 10 give 80, capped below to MaxFine, for example
			// 50.
			int debt = books.Where(book => book.Status == RfidStation.Utils.Enums.BookState.CheckOut).Select(book => book.DateReturn > new DateTime(1990, 1, 1) ? (DateTime.Now - book.DateReturn).Days : 0).Where(days => days > 0).Sum() * GlobalConfig.OneDayCost;

			return debt > GlobalConfig.MaxFine ? GlobalConfig.MaxFine : debt;
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// A new worker is created each time the page loads and is subscribed to before any
			// tags are reported.
			worker = new MainWorker(10, false);

			worker.Tagstore.Removed += Tagstore_Removed;
			worker.Tagstore.Added += Tagstore_Added;

			//Firstly - refresh errors
			pnlErrorInfo.Visibility = Visibility.Collapsed;

			lblShowUserName.Content = App.CurrentUser.UserName;
			(operationType == Operations.Take ? colStatusReturn : colStatusTake).Visibility = Visibility.Collapsed;

			// SetResourceReference keeps the button text tied to the resource key, so it follows
			// changes to that resource.
			switch (operationType)
			{
				case Operations.Take: blDoIt.SetResourceReference(TextBlock.TextProperty, "ToTake"); break;
				case Operations.Return: blDoIt.SetResourceReference(TextBlock.TextProperty, "ToReturn"); break;
			}

			App.PlaySound("PutBooksOnShelf");
		}

		private void BtnGoBack_Click(object sender, RoutedEventArgs e)
		{
			// Stops the worker before navigating; Unloaded then disposes it because isContinue is
			// still false.
			worker.Stop();
			parent.UpdateUserSession();

			// Возвращаем состояние светофора в избранное состояние.
			parent.SetColor(LightColors.Green);

			var nextPage = new PageUserCabinet(parent);
			parent.frame.Content = nextPage;
		}

		private void grdBooks_RowLoaded(object sender, EventArgs e)
		{
		}
	}
}
