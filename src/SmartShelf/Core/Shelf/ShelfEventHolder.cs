/*
 * Queues shelf events in memory and writes them to SQL Server stored procedures from a background
 * save thread, one event at a time. Add pushes onto the shared pipe from any thread. Save drains
 * the pipe, and PrepareSend routes each event to SendStat or SendEvent, both of which retry
 * Reconnect every second before executing. A second thread, Closer, closes the shared connection
 * after the queue has gone quiet, and the next send reopens it. Use of the connection happens
 * under a lock on con, and isError marks it as needing a reopen.
 */
using RfidStation;
using RfidStation.Utils.AsyncData;
using System;
using System.Data.SqlClient;
using System.Threading;

namespace SmartShelf.Core.Shelf
{
    public class ShelfEventHolder
    {
        private class ShelfEvent
        {
            public Events Event;
            public string Message;
            public DateTime DT;
        }

        private const string version = "3.2.0";

        private readonly AsyncPipe<ShelfEvent> events = new AsyncPipe<ShelfEvent>();
        private readonly Thread saveThread;
        private readonly Thread threadConCloser;
        private SqlConnection con;
        private string conStr;
        private string serialId;

        /// <summary>
        /// Set after a failed open or command; it makes Reconnect call Open even while the state
        /// still reads as open.
        /// </summary>
        private bool isError;

        /// <summary>
        /// True only for Open, Fetching or Executing; Closed, Connecting and Broken all count as
        /// down.
        /// </summary>
        private bool State
        {
            get
            {
                if (con.State == System.Data.ConnectionState.Open || con.State == System.Data.ConnectionState.Fetching || con.State == System.Data.ConnectionState.Executing)
                    return true;

                return false;
            }
        }

        public bool IsSaveThreadRunned
        {
            get
            {
                if (saveThread == null)
                    return false;
                return saveThread.IsAlive;
            }
        }

        public bool IsThreadConCloserRunned
        {
            get
            {
                if (threadConCloser == null)
                    return false;
                return threadConCloser.IsAlive;
            }
        }

        /// <summary>
        /// Returns whether the connection is usable after this call. Example: isError is set but
        /// the state is Open, so Open throws on the already open connection, the catch closes it
        /// and returns false, and the caller's next attempt opens it afresh.
        /// </summary>
        public bool Reconnect()
        {
            lock (con)
            {
                try
                {
                    if (!State || isError)
                        con.Open();

                    isError = !State;
                    if (isError)
                        InvalidateDb();

                    return State;
                }
                catch
                {
                    InvalidateDb();
                    return false;
                }
            }
        }

        /// <summary>
        /// Callers hold the lock on con; errors from Close are swallowed, so invalidating never
        /// throws.
        /// </summary>
        private void InvalidateDb()
        {
            try
            {
                isError = true;
                con.Close();
            }
            catch { }
        }

        public ShelfEventHolder(string conStr, string serialId)
        {
            this.serialId = serialId;
            this.conStr = conStr;
            // With no connection string there is no connection and there are no threads, so
            // StartSaveThread does nothing and added events stay in the pipe unconsumed.
            if (string.IsNullOrEmpty(conStr))
                return;
            con = new SqlConnection(conStr);
            saveThread = new Thread(Save) { IsBackground = true };
            threadConCloser = new Thread(Closer) { IsBackground = true };
        }

        /// <summary>
        /// Calls the pipe's WaitForData, sleeps 30 s, calls WaitForClear, then closes the
        /// connection under the lock, and repeats forever; exceptions are printed and the loop
        /// carries on.
        /// </summary>
        private void Closer()
        {
            while(true)
            {
                try
                {
                    events.WaitForData();
                    Thread.Sleep(30000);

                    events.WaitForClear();

                    lock (con)
                    {
                        InvalidateDb();
                    }
                }
                catch(Exception e)
                {
                    Console.WriteLine("Closer: " + e.Message);
                }
            }
        }

        public void Add(Events e, string msg, DateTime dt)
        {
            events.Push(new ShelfEvent(){ DT = dt, Event = e, Message = msg});
        }

        public void Add(Events e, string msg)
        {
            events.Push(new ShelfEvent() { DT = DateTime.Now, Event = e, Message = msg });
        }

        public void Add(Events e)
        {
            events.Push(new ShelfEvent() { DT = DateTime.Now, Event = e, Message = "" });
        }

        /// <summary>
        /// Blocks, retrying Reconnect once per second, until the database is reachable, so the save
        /// thread stalls and events pile up in the pipe during an outage. On a failed command it
        /// sets isError and returns false, and the event is not queued again.
        /// </summary>
        private bool SendStat(string version, int eventID, DateTime dateCreated, string comment, int value)
        {
            while (!Reconnect())
                Thread.Sleep(1000);

            try
            {
                lock (con)
                {
                    var com = new SqlCommand()
                    {
                        Connection = con,
                        CommandText = "lib_StatAdd",
                        CommandType = System.Data.CommandType.StoredProcedure
                    };

                    com.Parameters.Add("@Version", System.Data.SqlDbType.VarChar).Value = version;
                    com.Parameters.Add("@StatID", System.Data.SqlDbType.Int).Value = eventID;
                    com.Parameters.Add("@DateCreated", System.Data.SqlDbType.DateTime).Value = dateCreated;
                    com.Parameters.Add("@Comment", System.Data.SqlDbType.VarChar).Value = comment;
                    com.Parameters.Add("@Value", System.Data.SqlDbType.Int).Value = value;
                    com.Parameters.Add("@Serial", System.Data.SqlDbType.VarChar).Value = serialId;

                    com.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception)
            {
                isError = true;
                return false;
            }
        }

        private bool SendEvent(string version, int eventID, DateTime dateCreated, string comment)
        {
            while (!Reconnect())
                Thread.Sleep(1000);

            try
            {
                lock (con)
                {
                    var com = new SqlCommand()
                    {
                        Connection = con,
                        CommandText = "lib_EventAdd",
                        CommandType = System.Data.CommandType.StoredProcedure
                    };

                    com.Parameters.Add("@Version", System.Data.SqlDbType.VarChar).Value = version;
                    com.Parameters.Add("@EventType", System.Data.SqlDbType.Int).Value = eventID;
                    com.Parameters.Add("@DateCreated", System.Data.SqlDbType.DateTime).Value = dateCreated;
                    com.Parameters.Add("@Comment", System.Data.SqlDbType.VarChar).Value = comment;
                    com.Parameters.Add("@Serial", System.Data.SqlDbType.VarChar).Value = serialId;

                    com.ExecuteNonQuery();
                    Console.WriteLine("Event");
                    return true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Event: " + e.Message);
                isError = true;
                return false;
            }
        }

        /// <summary>
        /// Book return, in and out go to the statistics procedure with value 0, and the three error
        /// kinds go to the event procedure; any other Events value is dropped without being sent.
        /// </summary>
        private void PrepareSend(ShelfEvent e)
        {
            switch (e.Event)
            {
                case Events.BookReturnOk:
                case Events.BookIn:
                case Events.BookOut:
                    SendStat(version, (int)e.Event, e.DT, e.Message, 0);
                    break;
                case Events.DbError:
                case Events.ReaderError:
                case Events.BookReturnError:
                    SendEvent(version, (int)e.Event, e.DT, e.Message);
                    break;
            }
        }

        /// <summary>
        /// Runs on saveThread and consumes the pipe by enumerating it, sending events in the order
        /// they come; an exception from one event is printed and the loop moves on to the next.
        /// </summary>
        public void Save()
        {
            foreach (var e in events)
            {
                try
                {
                    lock (this)
                    {
                        PrepareSend(e);
                    }
                }
                catch(Exception e1)
                {
                    Console.Write("Save: " + e1.Message);
                }
            }
        }

        /// <summary>
        /// Starts both threads only when the save thread is not alive; if the save thread is
        /// already running, the closer is not checked. A Thread object cannot be started twice, so
        /// calling this after the threads have ended throws ThreadStateException.
        /// </summary>
        public void StartSaveThread()
        {
            if (IsSaveThreadRunned || saveThread == null)
                return;
            saveThread.Start();

            if (IsThreadConCloserRunned || threadConCloser == null)
                return;
            threadConCloser.Start();
        }

        /// <summary>
        /// Aborts the save thread first; the closer is aborted only if the save thread was alive.
        /// </summary>
        public void StopSaveThread()
        {
            if (!IsSaveThreadRunned || saveThread == null)
                return;
            saveThread.Abort();

            if (!IsThreadConCloserRunned || threadConCloser == null)
                return;
            threadConCloser.Abort();
        }
    }
}
