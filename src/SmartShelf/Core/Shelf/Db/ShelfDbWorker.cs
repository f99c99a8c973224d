/*
 * Runs a background thread that takes commands one at a time from the DbCommands pipe and carries
 * them out against a library database, a SIP2 or Irbis client picked from RfidStation.Params in
 * the constructor. Before each command it loops on Reconnect until the connection works, and
 * Reconnect raises StatusChanged when the connected state flips. GetInfo looks a tag's DM up,
 * stores its title, queues a SQL return event and, for state "04", adds an EAS-set command to
 * Rfidworker.snsToSetEas; the RFID thread writes the tag and pushes SetReturn back, which checks
 * the book in and raises ReturnedBook. Every database call locks db, and nothing is processed
 * until Start runs.
 */
using System;
using System.Threading;
using BriviRix;
using RfidStation.Utils.AsyncData;
using RfidStation.Utils.Rfid;
using RfidStation.Utils.SIP2;
using SmartShelf.Core.Shelf.Rfid;
using SmartShelf.Core.Shelf.Sql;

namespace SmartShelf.Core.Shelf.Db
{
	public class ShelfDbCommand
	{
		public DBCommands Cmd;
		public ShelfTagStore.ShelfTagInfo Tag;
	}

	public class ShelfDbWorker
	{
		public delegate void SetReturnEventHandler(ShelfTagStore.ShelfTagInfo el);
		public event SetReturnEventHandler ReturnedBook;
		public delegate void StatusChangedEventChanged(bool status);
		public event StatusChangedEventChanged StatusChanged;
		readonly IDataBase db;
        /// <summary>
        /// Locks db, so reading this waits until any running database call finishes.
        /// </summary>
        public bool IsDbOpened { get { lock (db) { return db.IsConnected; } } }
		readonly ShelfEventHolder eventHolder;
		private DataToDbSender dataToDbSender;
		public bool IsError;
		readonly ShelfTagStore store;
		readonly Thread dbThread;
		/// <summary>
		/// Last reported status; because it starts false, the first successful Reconnect raises
		/// StatusChanged(true).
		/// </summary>
		bool prevStatus;
		/// <summary>
		/// Set by Stop from another thread and checked only after DBWorks takes the next command
		/// from the pipe.
		/// </summary>
		volatile bool isStopped;

		public ShelfRfidWorker Rfidworker;

		void OnBookReturned(ShelfTagStore.ShelfTagInfo el)
		{
			if (ReturnedBook != null)
				ReturnedBook(el);
		}

		void OnStatusChanged(bool val)
		{
			if (StatusChanged != null)
				StatusChanged(val);
		}

		public AsyncPipe<ShelfDbCommand> DbCommands = new AsyncPipe<ShelfDbCommand>();

		public ShelfDbWorker(ShelfTagStore store, ShelfEventHolder eventHolder, DataToDbSender dbSender)
		{
            if (RfidStation.Params.UseSip2)
                db = new SIP(RfidStation.Params.DbIp, RfidStation.Params.DbPort, RfidStation.Params.DbLogin, RfidStation.Params.DbPassword, RfidStation.Params.DbName);
            else
                db = new Irbis(
                    $"host={RfidStation.Params.DbIp};port={RfidStation.Params.DbPort};user={RfidStation.Params.DbLogin};password={RfidStation.Params.DbPassword};Db={RfidStation.Params.DbName};arm=B;",
                    RfidStation.Params.Dbs, RfidStation.Params.DbReaders, RfidStation.Params.DbRequests, RfidStation.Params.TakingPlace,
                    RfidStation.Params.UseNewDebtMode, RfidStation.Params.DbLogin, RfidStation.Params.OnlyOneRenew, RfidStation.Params.UseAgeControl);
			this.store = store;
			this.eventHolder = eventHolder;
			dataToDbSender = dbSender;
			dbThread = new Thread(DBWorks) { IsBackground = true, Name = "DB" };
		}

		/// <summary>
		/// Connects only when the link is down or flagged; a failed or throwing Connect goes
		/// through InvalidateDB, which leaves IsError true and pauses for a second.
		/// </summary>
		bool Reconnect()
		{
			if (!IsDbOpened || IsError)
			{
				try
				{
				    lock (db)
				    {
				        IsError = !db.Connect();
				    }
				    if (IsError)
						InvalidateDB();
				}
				catch (Exception)
				{
					eventHolder.Add(Events.DbError);
					InvalidateDB();
				}
			}
		    if (!IsError != prevStatus)
			{
				OnStatusChanged(!IsError);
				prevStatus = !IsError;
			}
			return !IsError;
		}

		void InvalidateDB()
		{
			try
			{
				IsError = true;
				lock (db)
				{
					db.Disconnect();
				}
			}
			catch (Exception)
			{
			}
			Thread.Sleep(1000);
		}

		public ShelfDbWorker Start()
		{
			dbThread.Start();
			return this;
		}

		void SetReturn(ShelfDbCommand dbCommand)
		{
			// A fresh CheckinResult has Result false, so a throwing Checkin is reported as
			// BookReturnError.
			var res = new CheckinResult();
			try
			{
				lock (db)
					res = db.Checkin(dbCommand.Tag.DM);
				
			}
			catch (Exception)
			{
			}
			if (!res.Result)
			{
				eventHolder.Add(Events.BookReturnError, dbCommand.Tag.DM);
				return;
			}
			eventHolder.Add(Events.BookReturnOk, dbCommand.Tag.DM);
			OnBookReturned(store.SetReturn(dbCommand.Tag.SN));
		}

		void GetInfo(ShelfDbCommand dbCommand)
		{
			DocInfo docInfo = null;
		    try
		    {
		        lock (db)
		        {
		            docInfo = db.GetDocInfo(dbCommand.Tag.DM);
		        }
		    }
			catch (Exception)
			{
				// A lookup that throws or returns null drops the command; nothing here retries it.
				return;
			}
			if (docInfo == null)
				return;

			// Replaces the command's tag with the entry store.SetInfo returns, so the SQL event
			// below uses its updated name and take count.
			dbCommand.Tag=store.SetInfo(dbCommand.Tag.SN, docInfo.Title);
			dataToDbSender.DbCommands.Push(new SqlDbCommand(SqlDbCommands.ReturnEvent, dbCommand.Tag.DM, dbCommand.Tag.Name, dbCommand.Tag.CountTakes, true));
			// The list is shared with the RFID thread's SetEas, hence the lock.
			if (docInfo.State == "04")
				lock (Rfidworker.snsToSetEas)
					Rfidworker.snsToSetEas.Add(new ShelfRfidCommand()
						{
							Tag = dbCommand.Tag,
							Cmd = RfidCommands.EasSet
						});
		}

		void DBWorks()
		{
			OnStatusChanged(Reconnect());
			foreach (var dbCommand in DbCommands)
			{
				if (isStopped)
					break;
				try
				{
					// Waits here rather than dropping the command, so commands queue up while the
					// database is down.
					while (!Reconnect())
						Thread.Sleep(1000);
					switch (dbCommand.Cmd)
					{
						case DBCommands.SetReturn:
							SetReturn(dbCommand);
							break;
						case DBCommands.GetInfo:
							GetInfo(dbCommand);
							break;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("DB Works: "+e.Message);
				}
			}
		}

		public void Stop()
		{
			isStopped = true;
			InvalidateDB();
		}
	}
}
