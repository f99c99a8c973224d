using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;

namespace RfidStation.Utils.AsyncData
{
    /// <summary>
    /// Sends commands of several types to SQL Server from one background thread, in the order they
    /// were pushed. The creator builds one SqlCommand per command type, which is kept and only
    /// refilled for each item; the commands are dropped whenever the connection is replaced,
    /// because each is bound to the connection it was built on.
    /// </summary>
    public class MultiDataToDBSender<T>
    {
        private class DbItem
        {
            public T CmdType;
            public object Element;
        }

        private readonly AsyncPipe<DbItem> _items = new AsyncPipe<DbItem>();
        private readonly Dictionary<T, SqlCommand> _commands = new Dictionary<T, SqlCommand>();
        private readonly IDBMultiCmdCreator<T> _creator;
        private readonly DelegateSendCompleet _sendCompleet;
        private readonly string _connectionString;
        private SqlConnection _con;
        private bool _isError;
        private readonly Thread _threadSender;

        /// <summary>
        /// sendCompleet, when given, is called on the sender thread after each item is executed.
        /// </summary>
        public MultiDataToDBSender(string connectionString, IDBMultiCmdCreator<T> creator, DelegateSendCompleet sendCompleet)
        {
            _connectionString = connectionString;
            _creator = creator;
            _sendCompleet = sendCompleet;

            _threadSender = new Thread(Work) { IsBackground = true };
            _threadSender.Start();
        }

        /// <summary>
        /// Only queues the item and returns at once; the sender thread does the work.
        /// </summary>
        public void Push(T cmdType, object element)
        {
            _items.Push(new DbItem { CmdType = cmdType, Element = element });
        }

        /// <summary>
        /// Creates the connection on first use.
        /// </summary>
        private bool IsConnected
        {
            get
            {
                if (_con == null)
                    _con = new SqlConnection(_connectionString);
                return (_con.State == System.Data.ConnectionState.Open)
                    || (_con.State == System.Data.ConnectionState.Connecting)
                    || (_con.State == System.Data.ConnectionState.Executing)
                    || (_con.State == System.Data.ConnectionState.Fetching);
            }
        }

        /// <summary>
        /// While the database is unreachable the thread waits here and the items stay queued. An
        /// item that fails is sent once more over a new connection; if that fails too it is
        /// dropped, so one bad item cannot hold up the rest.
        /// </summary>
        private void Work()
        {
            foreach (var item in _items)
            {
                if (!Reconnect() || !Send(item))
                {
                    InvalidateDB();
                    while (!Reconnect())
                        Thread.Sleep(1000);
                    if (!Send(item))
                        continue;
                }
                if (_sendCompleet != null)
                    _sendCompleet(_con);
            }
        }

        private bool Send(DbItem item)
        {
            try
            {
                SqlCommand cmd;
                if (!_commands.TryGetValue(item.CmdType, out cmd))
                {
                    _creator.PrepareStoredProc(_con, item.CmdType, ref cmd);
                    _commands[item.CmdType] = cmd;
                }
                _creator.ProcParamFill(cmd, item.CmdType, item.Element);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("MultiDataToDBSender " + item.CmdType + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// On a failed open, InvalidateDB swaps in a fresh SqlConnection and sets _isError, so the
        /// next call retries on the new object.
        /// </summary>
        private bool Reconnect()
        {
            if (_isError || !IsConnected)
            {
                try
                {
                    _con.Open();
                    _isError = false;
                }
                catch
                {
                    InvalidateDB();
                }
            }
            return !_isError;
        }

        /// <summary>
        /// The prepared commands belong to the old connection, so they go with it.
        /// </summary>
        private void InvalidateDB()
        {
            try
            {
                _con.Close();
            }
            catch
            {

            }
            finally
            {
                _commands.Clear();
                _con = new SqlConnection(_connectionString);
                _isError = true;
            }
        }
    }
}
