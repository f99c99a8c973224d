/*
 * Shows the outcome of a return that is run by a MainWorker handed over from the operations page.
 * Page_Loaded subscribes to the worker's DbWorker events, disables both buttons and starts the
 * return. Each ReturnedBook event adds a grid row on the UI thread. Complete re-enables the
 * buttons, turns the light red on any error and logs the books returned without error. OK may
 * queue an email and print a receipt before opening the user cabinet, and Unloaded stops,
 * unsubscribes and disposes the worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RfidStation;
using System.Timers;
using RfidStation.Utils.Rfid;
using RfidStation.Utils.Enums;
using RfidStation.Utils.Mail;

namespace RfidStation
{
	public partial class PageUserOperReturnResult : UserControl
	{
		private BindingList<Book> books = new BindingList<Book>();

		private MainWindow parent;

		private MainWorker worker;

		/// <summary>
		/// Passed straight to StartReturn; the operations page sets it to true when the user has a
		/// debt.
		/// </summary>
		private bool isIgnoreOverdueBooks;

		public PageUserOperReturnResult(MainWindow owner, MainWorker worker, bool isIgnoreOverdueBooks = false)
		{
			InitializeComponent();
			parent = owner;
			this.isIgnoreOverdueBooks = isIgnoreOverdueBooks;
			this.worker = worker;
			grdBooks.ItemsSource = books;

			this.Unloaded += PageUserOperReturnResult_Unloaded;
		}

		private void PageUserOperReturnResult_Unloaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// Отписываемся от событий
				worker.Stop();
				// Handlers are removed before Dispose, and books is then nulled, so callbacks
				// already queued on the dispatcher find a null list and add or log nothing.
				worker.DbWorker.ReturnedBook -= DbWorker_ReturnedBook;
				worker.DbWorker.Complete -= DbWorker_Complete;

				worker.Dispose();
				worker = null;

				// Удаляем ссылку на список показанных книг
				books = null;

				// Запустить сборщик мусора с 2 генерацией
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			}
			catch { }
		}

		private void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			parent.UpdateUserSession();

			// Возвращаем состояние светофора в избранное состояние.
			parent.SetColor(LightColors.Green);

			// Формируем и добавляем электронное письмо 
			if (GlobalConfig.IsSendMails && !string.IsNullOrEmpty(App.CurrentUser.EMail))
			{
				// The email is sent only if at least one book came back Ok, and its body lists
				// only those books.
				if (books.Any(b => b.OperationResult == OperResults.Ok))
				{
					var body = Mail.CreateBody(GlobalConfig.EmailTemplate,
						books.Where(b => b.OperationResult == OperResults.Ok).ToList(), App.CurrentUser, "Возврат");

					parent.MailHolder?.Add(new Mail(GlobalConfig.MailSubject, body, App.CurrentUser.EMail, "Возврат", App.CurrentUser.UserName));
				}
			}

			// In PrinterMode.Yes the receipt is printed without asking, by calling the receipt
			// handler with null event arguments before navigating.
			if (Params.PrinterMode == PrinterCheck.PrinterMode.Yes)
				BtnReceipt_Click(this, null);

			var nextPage = new PageUserCabinet(parent);
			parent.frame.Content = nextPage;
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			worker.DbWorker.ReturnedBook += DbWorker_ReturnedBook;
			worker.DbWorker.Complete += DbWorker_Complete;

			lblShowUserName.Content = App.CurrentUser.UserName;

			// Unless the user chooses whether to print, the receipt button is hidden and OK is
			// centred across three columns at a third of the screen width.
			if (Params.PrinterMode != PrinterCheck.PrinterMode.UserChoise)
			{
				btnReceipt.Visibility = Visibility.Collapsed;
				Grid.SetColumn(btnOk, 1);
				Grid.SetColumnSpan(btnOk, 3);
				btnOk.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				btnOk.Width = (SystemParameters.PrimaryScreenWidth / 3);
			}

			// На время выполнения загрузки, делаем кнопки неактивными
			btnOk.IsEnabled = false;
			btnReceipt.IsEnabled = false;

			// The handlers are attached above before the start so no event is missed; the buttons
			// stay disabled until DbWorker_Complete enables them.
			worker.StartReturn(isIgnoreOverdueBooks);
		}

		/// <summary>
		/// Событие завершения операции выдачи или возврата.
		/// </summary>
		private void DbWorker_Complete()
		{
			// The work is queued onto the UI dispatcher because the BindingList is bound to the
			// grid.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					btnReceipt.IsEnabled = true;
					btnOk.IsEnabled = true;

					string booksIds = "";

					// After unload books is null, so a late Complete only touches the buttons and
					// then stops.
					if (books == null)
						return;

					if (books.Any(b => b.OperationResult == OperResults.Error))
						parent.SetColor(LightColors.Red);

					// SqlId 0 means the id has not been looked up yet; as on the take page, it is
					// fetched once, and only when there is something to log.
					if (App.CurrentUser.SqlId == 0 && books.Any(b => b.OperationResult == OperResults.Ok))
						App.CurrentUser.SqlId = MainWindow.TelriRiaDb.GetUserId(App.CurrentUser.Id);

					// Each Ok book gets a stat record and its id appended with a separator; ids 12
					// and 34 give "12;34;".
					foreach (var book in books)
					{
						if (book.OperationResult == OperResults.Ok)
						{
							booksIds += book.BookId + ";";
							MainWindow.TelriRiaDb.SaveStat(StatEvents.BookReturn, book.BookId, App.CurrentUser.SqlId);
						}
					}

					// Сохраняем лог выдачи/возврата в программу 4БД
					if (!string.IsNullOrEmpty(booksIds))
					{
						// Drops the trailing separator, so "12;34;" becomes "12;34"; this only
						// runs when the string is non-empty.
						booksIds = booksIds.Remove(booksIds.Length - 1);
						MainWindow.TelriRiaDb.SaveStationLog(BookOperations.Operations.Return, App.CurrentUser.Id, booksIds);
					}

					App.PlaySound("PressOk");
				}
				catch { }
			}
			));
		}

		private void DbWorker_ReturnedBook(TagInfo el)
		{
			// Uses ?. so rows arriving after unload, when books is null, are dropped.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				// Добавляем книгу в список
				books?.Add(new Book()
                    {
                        BookId = el.Id,
                        BookName = el.Name,
                        Status = el.State,
                        OperationResult = el.Result,
                        InvNumber = el.InvNumber,
                        PlaceKeeping = el.Place,
                        BookType = el.DocType,
                    }
                    );
            }));
		}

		private void BtnReceipt_Click(object sender, RoutedEventArgs e)
		{

			// The receipt page is built from the current list with isReturn set, so it prints as a
			// return.
			parent.UpdateUserSession();
			//грузим страницу с выдачей чеков
			new PrintOperPage(books, App.CurrentUser.UserName , App.CurrentUser.Id, parent, isReturn: true);
		}
	}
}
