/*
 * Polls an RFID shelf reader on a background thread about every 100 ms: reconnect, take an
 * inventory, read DM codes for tags that lack one, then write EAS or AFI for tags the database
 * worker queued. A tag with a DM that drops out of the inventory raises BookOut and a SQL give
 * event; when it is seen again, BookInEvent raises BookIn and asks the database worker for fresh
 * info. Work for the database goes through dbworker.DbCommands, and snsToSetEas is filled by the
 * database thread and drained here, with both sides locking on the list. dbworker must be assigned
 * before any DM is read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RfidStation.Utils.Rfid;
using SmartShelf.Core.Shelf.Db;
using SmartShelf.Core.Shelf.Sql;

namespace SmartShelf.Core.Shelf.Rfid
{
	public class ShelfRfidWorker
	{
		Reader5112 reader;
		public int countSns;
		string readerIP;
		int readerPort;
		ShelfEventHolder eventHolder;
		ShelfTagStore store;
		public ShelfDbWorker dbworker;
		bool isError;
		public List<ShelfRfidCommand> snsToSetEas=new List<ShelfRfidCommand>();
		DataToDbSender dataToDbSender;
		readonly Thread rfidThread;
		int[] ants;
		public int CountTryReadDm { get; set; }
		/// <summary>
		/// Failed DM reads per SN: the first failure stores 0 and later ones add 1. With
		/// CountTryReadDm 3 a tag is tried four times, and once the value reaches 3 GetSns stops
		/// queuing it. A good read or a BookIn resets an existing entry to 0.
		/// </summary>
		readonly Dictionary<string, int> blackList=new Dictionary<string, int>();
		public bool IsReaderOpened { get { return !isError; } }
		/// <summary>
		/// DMs counted as taken off the shelf, each mapped to the tag's Ant value when it left.
		/// </summary>
		readonly Dictionary<string,int> bookOut=new Dictionary<string, int>();
		public ShelfRfidWorker(string readerIP, int readerPort, int countTryReadDm, ShelfTagStore store, ShelfEventHolder eventHolder, int[] ants, DataToDbSender dbSender)
		{
			this.ants = ants;
			rfidThread = new Thread(RfidWorks) { IsBackground = true, Name = "RFID" };
			reader=new Reader5112();
			CountTryReadDm = countTryReadDm;
			this.eventHolder = eventHolder;
			this.readerIP = readerIP;
			this.readerPort = readerPort;
			this.store = store;
			dataToDbSender = dbSender;
		}

		public ShelfRfidWorker Start()
		{
			rfidThread.Start();
			return this;
		}

		/// <summary>
		/// Pings the reader first, and a failed ping only flags the error. Once the ping succeeds
		/// after an error, InvalidateRdr closes and recreates the reader, which is then reopened
		/// over TCP; an online reader with no error is left untouched.
		/// </summary>
		bool Reconnect()
		{
			try
			{
				var ping=new System.Net.NetworkInformation.Ping();
				var reply=ping.Send(readerIP);
				if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
					isError = true;
				if (isError && reply.Status == System.Net.NetworkInformation.IPStatus.Success)
					InvalidateRdr();
				if (reply.Status == System.Net.NetworkInformation.IPStatus.Success && !reader.IsReaderOnline || 
				    (reply.Status==System.Net.NetworkInformation.IPStatus.Success && isError))
					isError = !reader.ReaderTcpOpen(readerIP, readerPort, ants);
			}
			catch (Exception)
			{
				InvalidateRdr();
			}
			return !isError;
		}

		void InvalidateRdr()
		{
			try
			{
				isError = true;
				eventHolder.Add(Events.ReaderError, "Rfid Error");
				reader.ReaderTcpClose();
				reader=new Reader5112();
			}
			catch (Exception)
			{
			}
			Thread.Sleep(1000);
		}

		List<string> GetSns()
		{
			try
			{
				var snsToGetDms=new List<string>();
				var sns = new Dictionary<string, int>();
				try
				{
					sns = reader.InventoryGet();
				}
				catch (Exception)
				{
				}
				// If InventoryGet throws, sns stays empty, so countSns becomes 0 and no tag is
				// marked read in this pass.
				countSns = sns.Count;
				foreach (var el in store.SetNotReaded())
					dataToDbSender.DbCommands.Push(new SqlDbCommand(SqlDbCommands.ResetTakesCounter, el.DM, "", 0, false));
				foreach (var sn in sns)
				{
					var snInfoEl = store.AddSn(sn.Key, sn.Value);
					if (!snInfoEl.HasDM)
					{
						if (!blackList.ContainsKey(snInfoEl.SN) || blackList[snInfoEl.SN] < CountTryReadDm)
							snsToGetDms.Add(snInfoEl.SN);
					}
					else
						// A book is back only after it was counted as taken off (BookOut).
						if (store.Update(sn.Key, sn.Value) && bookOut.ContainsKey(snInfoEl.DM))
							BookInEvent(snInfoEl);
					store.SetReaded(sn.Key);
				}
				foreach (var el in store.GetOfflineTags())
					if (el.DM != null && el.DM.Length > 0 && !bookOut.ContainsKey(el.DM))
					{
						BookOutEvent(el);
						dataToDbSender.DbCommands.Push(new SqlDbCommand(SqlDbCommands.GiveEvent, el.DM, el.Name, el.CountTakes, true));
					}
				return snsToGetDms;
			}
			catch (Exception e)
			{
				Console.WriteLine("Get Sns: " + e.Message + Environment.NewLine + e.StackTrace);
				return new List<string>();
			}
		}

		void ReadDms(List<string> snsToGetDms)
		{
			try
			{
				for (int i = snsToGetDms.Count-1; i >= 0; i--)
				{
					var sn = snsToGetDms[i];
					string errorCode = "";
					string DM = "";
					// With DM reading turned off, the SN itself is used as the DM and the reader
					// is not asked.
					if (!RfidStation.Params.ShelfReadDm)
					{
						DM = sn;
						errorCode = "1";
					}
					else
					{
						try
						{
							var lastAntenna = store.GetLastAntenna(sn);
							if (reader.DMCodeRead(sn, ref errorCode, ref DM, lastAntenna) != 1)
							{
								if (blackList.ContainsKey(sn))
									blackList[sn]++;
								else
									blackList[sn] = 0;
								continue;
							}
							DM = DM.Trim();
							if (blackList.ContainsKey(sn))
								blackList[sn] = 0;
						}
						catch (Exception)
						{
							// An exception skips the tag without counting a failure, so the tag
							// does not move toward the blacklist.
							continue;
						}
					}
					var inf = store.SetDM(sn, DM);
					dbworker.DbCommands.Push(new ShelfDbCommand()
						{
							Cmd = DBCommands.GetInfo,
							Tag = inf
						}
					);
				}
			}
			catch
			{
			}
		}

		void SetEas()
		{
			lock (snsToSetEas)
			{
				// Runs in reverse so RemoveAt(i) does not shift entries not yet visited. A write
				// that returns false or throws stays queued and is retried next cycle.
				for (int i = snsToSetEas.Count-1; i >=0 ; i--)
				{
					var com = snsToSetEas[i];
					try
					{
						var isReset = false;
						if (RfidStation.Params.UseShelfAfi)
							isReset = reader.WriteAfi(com.Tag.SN, RfidStation.Params.ShelfAfiValue, com.Tag.LastAntenna);
						else
							isReset = reader.EasSet(com.Tag.SN, com.Tag.LastAntenna);
						if (!isReset)
							continue;
					}
					catch (Exception)
					{
						continue;
					}
					// SetReturn is queued only after the EAS or AFI write succeeds, so the checkin
					// follows the tag change.
					dbworker.DbCommands.Push(new ShelfDbCommand()
						{
							Cmd = DBCommands.SetReturn,
							Tag = com.Tag
						}
					);
					snsToSetEas.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// GetSns calls this only when bookOut holds the DM, so BookIn is raised and the entry is
		/// removed; the queued GetInfo repeats the lookup and the SQL return event.
		/// </summary>
		void BookInEvent(ShelfTagStore.ShelfTagInfo tag)
		{
			if (bookOut.ContainsKey(tag.DM))
				eventHolder.Add(Events.BookIn, tag.DM);
			store.IncCountTakes(tag.SN);
			store.SetBookIn(tag.SN);
			dbworker.DbCommands.Push(new ShelfDbCommand()
				{
					Cmd=DBCommands.GetInfo,
					Tag=tag
				}
			);
			if (bookOut.ContainsKey(tag.DM))
				bookOut.Remove(tag.DM);
			if (blackList.ContainsKey(tag.SN))
				blackList[tag.SN] = 0;
		}
		void BookOutEvent(ShelfTagStore.ShelfTagInfo tag)
		{
			bookOut.Add(tag.DM, tag.Ant);
			eventHolder.Add(Events.BookOut, tag.DM, tag.LastRead);
		}

		/// <summary>
		/// Never exits; an exception flags isError, so the next Reconnect recreates the reader once
		/// the ping succeeds.
		/// </summary>
		void RfidWorks()
		{
			while (true)
			{
				try
				{
					if (!Reconnect())
					{
						Thread.Sleep(1000);
						continue;
					}
					var l = GetSns();
					if (l.Count > 0)
						ReadDms(l);
					l.Clear();
					if (snsToSetEas.Count > 0)
						SetEas();
					store.GetListToResetCounter();
					Thread.Sleep(100);
				}
				catch (Exception e)
				{
					Console.WriteLine("RfidWorks: "+e.Message);
					isError = true;
				}
			}
		}
	}
}
