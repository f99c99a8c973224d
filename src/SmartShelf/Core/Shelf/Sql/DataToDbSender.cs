/*
 * Sends book state changes to SQL Server from a single background thread. Other code pushes
 * SqlDbCommand items into the public DbCommands pipe. Work opens the connection, looks up the
 * numeric id of this shelf's serial and marks all of its books off the shelf, then handles each
 * queued item in order. Items with IsEvent set call the book-event procedure, and all others reset
 * the take counters. A failed open or command replaces the connection with a new one, and the next
 * item tries again.
 */
using RfidStation.Utils.AsyncData;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace SmartShelf.Core.Shelf.Sql
{
    /// <summary>
    /// Only ReturnEvent changes the outcome, sending isOnShelf 1, while every other value sends 0;
    /// whether an item is an event or a reset is decided by IsEvent, not by this value.
    /// </summary>
    public enum SqlDbCommands
    {
        ReturnEvent,
        GiveEvent,
        ResetTakesCounter
    }

    public class SqlDbCommand
    {
        public SqlDbCommands command;
        public string bookCode;
        public string bookName;
        public int countTakes;
        public bool IsEvent;
        
        public SqlDbCommand(SqlDbCommands cmd, string bookCode, string bookName, int countTakes, bool isEvent)
        {
            command = cmd;
            this.bookCode = bookCode;
            this.bookName = bookName;
            this.countTakes = countTakes;

            IsEvent = isEvent;
        }
    }

    public class DataToDbSender
    {
        public AsyncPipe<SqlDbCommand> DbCommands = new AsyncPipe<SqlDbCommand>();
        private SqlConnection con;
        private string connectionString;
        private string serial;
        private int serialID;
        private bool isError;
        private Thread threadSender;

        /// <summary>
        /// With no connection string no thread starts, so pushed commands are never sent.
        /// </summary>
        public DataToDbSender(string serial, string connectionString) 
        {
            if (string.IsNullOrEmpty(connectionString))
                return;
            this.serial = serial;
            this.connectionString = connectionString;

            threadSender = new Thread(Work) { IsBackground = true };
            threadSender.Start();
        }

        /// <summary>
        /// Creates the connection on first use; unlike ShelfEventHolder, it counts Connecting as
        /// connected.
        /// </summary>
        private bool IsConnected
        {
            get 
            {
                if (con == null)
                    con = new SqlConnection(connectionString);
                return (con.State == System.Data.ConnectionState.Open)
                    || (con.State == System.Data.ConnectionState.Connecting)
                    || (con.State == System.Data.ConnectionState.Executing)
                    || (con.State == System.Data.ConnectionState.Fetching);
            }
        }

        /// <summary>
        /// If Reconnect fails, the command is dropped without being sent; errors from the procedure
        /// reach Work, which prints them.
        /// </summary>
        private void BookEvent(SqlDbCommand com)
        {
            if (!Reconnect())
                return;

            var command = new SqlCommand()
            {
                Connection = con,
                 CommandText = "lib_SmartShelfBookEvent",
                 CommandType = System.Data.CommandType.StoredProcedure 
            };

            command.Parameters.Add("@bookCode", System.Data.SqlDbType.VarChar).Value = com.bookCode;
            command.Parameters.Add("@bookName", System.Data.SqlDbType.VarChar).Value = com.bookName;
            command.Parameters.Add("@isOnShelf", System.Data.SqlDbType.Int).Value = com.command == SqlDbCommands.ReturnEvent ? 1 : 0;
            command.Parameters.Add("@serialID", System.Data.SqlDbType.Int).Value = serialID;
            command.Parameters.Add("@takesCount", System.Data.SqlDbType.Int).Value = com.countTakes;


            command.ExecuteNonQuery();
        }

        private void SetAllOffline()
        {
            try
            {
                var command = new SqlCommand()
                {
                    Connection = con,
                    CommandText = "update lib_SmartShelfBooks set IsOnShelf = 0 where SerialID = @serialID"
                };
                command.Parameters.Add("@serialID", System.Data.SqlDbType.VarChar).Value = serialID;
                command.ExecuteNonQuery();
            }
            catch{}
        }

        /// <summary>
        /// Ignores the fields of el and zeroes the take count of every book under this serial; on
        /// failure the connection is replaced.
        /// </summary>
        public void ResetCounter(SqlDbCommand el)
        {
            try
            {
                var command = new SqlCommand()
                {
                    Connection = con,
                    CommandText = "update lib_SmartShelfBooks set TakesCount = 0 where SerialID = @serialID"
                };
                command.Parameters.Add("@serialID", System.Data.SqlDbType.VarChar).Value = serialID;
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine("Dtbs reset: " + e.Message);
                InvalidateDB();
            }
        }

        /// <summary>
        /// The startup steps run once, so if the first connect fails, serialID stays 0 and every
        /// later command sends that id.
        /// </summary>
        private void Work()
        {
            Reconnect();

            SetSerialID();
            SetAllOffline();

            foreach (var el in DbCommands)
            {
                try
                {
                    // The result is ignored: after a failed reconnect, BookEvent returns early and
                    // ResetCounter fails on the closed connection.
                    Reconnect();
                    if (el.IsEvent)
                        BookEvent(el);
                    else
                        ResetCounter(el);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Dtbs work: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Stores 0 when there is no connection or no lib_Serials row matches; otherwise it stores
        /// the id from the first row.
        /// </summary>
        private void SetSerialID()
        {
            if (!IsConnected)
            {
                serialID = 0;
                return;
            }
            var command = new SqlCommand()
            {
                Connection = con,
                CommandText = "select id from lib_Serials where Serial = @Serial"
            };
            command.Parameters.Add("@Serial", System.Data.SqlDbType.VarChar).Value = serial;
            using (var reader = command.ExecuteReader())
            {
                if (!reader.HasRows)
                {
                    serialID = 0;
                    return;
                }
                reader.Read();
                serialID = reader.GetInt32(0);
            }
        }

        /// <summary>
        /// Opens only when flagged or not connected, and returns true when the flag ends clear.
        /// Example: Open throws, InvalidateDB swaps in a fresh connection and sets isError, so this
        /// returns false and the next call opens the new object.
        /// </summary>
        private bool Reconnect()
        {
            if (isError || !IsConnected)
            {
                try
                {
                    con.Open();
                    isError = false;
                }
                catch
                {
                    InvalidateDB();
                }
            }
            return !isError;
        }

        /// <summary>
        /// Whether or not Close succeeds, it leaves a new, closed connection with isError set.
        /// </summary>
        private void InvalidateDB()
        {
            try
            {
                con.Close();
            }            
            catch
            {

            }
            finally
            {
                con = null;
                con = new SqlConnection(connectionString);
                isError = true;
            }
        }
    }
}
