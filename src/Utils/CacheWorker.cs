/*
 * Polls the lib_GlobalConfig table on a timer and hands its key/value pairs to a callback when
 * they change. Each DispatcherTimer tick queues a BackgroundWorker that reconnects if needed and
 * reads the table. The completed handler compares the dictionary with the last one and stores it.
 * The first read happens only after one full interval, since the constructor runs no tick itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Threading;

namespace RfidStation.Utils
{
    public class CacheWorker
    {
        private readonly DispatcherTimer _timer; // таймер

        private string  _connectionString = "";
        /// <summary>
        /// Last dictionary reported; null until the first successful read, so that read always
        /// triggers the callback.
        /// </summary>
        private Dictionary<string, string> _value; 

        private SqlConnection _db;
        private object locker = new object();
        private BackgroundWorker _bwCheckData; //performance issue

        private UpdateCashCallback _updateCashCallback;
        private bool _isError;

        public CacheWorker(string connectionString, UpdateCashCallback cacheUpdated, TimeSpan checkInterval)
        {
            _connectionString = connectionString;
            _updateCashCallback = cacheUpdated;
            _db = new SqlConnection(_connectionString);
            _bwCheckData = new BackgroundWorker();
            _bwCheckData.DoWork += _bwCheckData_DoWork;
            _bwCheckData.RunWorkerCompleted += _bwCheckData_RunWorkerCompleted;
            _timer = new DispatcherTimer();
            _timer.Interval = checkInterval;
            _timer.Tick += TimerOnTick;
            _timer.Start();
        }

        private void _bwCheckData_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (locker)
            {
                if (e.Result == null) return;
                var result = (Dictionary<string, string>)e.Result;
                if (!IsEquals(_value, result)) _updateCashCallback(result);
                _value = result;
            }
        }

        private bool IsEquals(Dictionary<string, string> dic1, Dictionary<string, string> dic2)
        {
            // Except on the pairs compares key and value. Example: {a:1, b:2} against {a:1, b:3}
            // leaves (b,2), so the callback gets the new dictionary.
            return dic1 != null && dic2 != null &&
                    dic1.Count == dic2.Count && !dic1.Except(dic2).Any();
        }

        private void _bwCheckData_DoWork(object sender, DoWorkEventArgs e)
        {
            lock (locker)
            {
                e.Result = ExecuteTick();
            }
        }
        

        public void Stop()
        {
            // Stopping does not cancel a read already queued; its result still reaches the
            // completed handler.
            _timer.Stop();
        }

        public void Start()
        {
            _timer.Start();
        }

        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            // приостанавливаем таймер на время ожидания операции и выполняем опрос
            try
            {
                _timer.Stop();
                // If the previous read is still running, RunWorkerAsync throws and the tick is
                // skipped; the timer restarts at once in finally.
                lock (locker) { _bwCheckData.RunWorkerAsync(); }
            }
            catch (Exception) { }
            finally { _timer.Start(); } // включаем таймер обратно
        }

        /// <summary>
        /// основная операция, выполняемая на каждом "тике" таймера
        /// </summary>
        private Dictionary<string, string> ExecuteTick()
        {
            return ExecuteCommand();
        }

        /// <summary>
        /// рабочая операция, выполняемая на каждом тике таймера
        /// </summary>
        private Dictionary<string, string> ExecuteCommand()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            lock (_db)
            {
                   
                    result = LoadGlobalConfig();
             }
            return result;
        }

        /// <summary>
        /// соединение с БД открыто?
        /// </summary>
        public bool IsDbOpened
        {
            get
            {
                try
                {
                    if (_db == null || _connectionString == "")
                        return false;

                    return (_db.State == ConnectionState.Open ||
                            _db.State == ConnectionState.Connecting ||
                            _db.State == ConnectionState.Executing ||
                            _db.State == ConnectionState.Fetching);
                }
                catch
                {
                    return false;
                }
            }
        }

        private bool Reconnect()
        {
            // An empty connection string makes every read return null, so the callback never runs.
            if (_connectionString == "")
                return false;

            if (!IsDbOpened || _isError)
            {
                // Replaces the connection with one carrying a 2-second connect timeout, adding a
                // semicolon only when the string lacks one; _isError clears only after a
                // successful open.
                try
                {
                    // уменьшаем таймаут подключения до минимума
                    _db = new SqlConnection(_connectionString + (_connectionString.EndsWith(";") ? "" : ";") + "Connection Timeout=2;");
                    _db.Open();
                    _isError = !IsDbOpened;
                    if (_isError)
                        InvalidateDb();
                }
                catch
                {
                    InvalidateDb();
                }
            }
            return !_isError;
        }

        /// <summary>
        /// сбрасывает состояние БД
        /// </summary>
        private void InvalidateDb()
        {
            try
            {
                // Set before Close so a throwing Close still forces a new connection next time.
                _isError = true;
                _db.Close();
            }
            catch { }
        }


        public Dictionary<string, string> LoadGlobalConfig()
        {
           
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Null means no change: the completed handler keeps the previous dictionary and skips
            // the callback.
            if (!Reconnect()) return null;
            try
            {
                SqlCommand cmd = new SqlCommand("Select * from lib_GlobalConfig", _db);
                cmd.CommandTimeout = 2;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    // An empty table also returns null, so emptying lib_GlobalConfig never reaches
                    // the callback and the last values stay.
                    if (!rdr.HasRows) 
                        return null;

                    while (rdr.Read())
                    {
                        // Column 0 is the key, column 1 the value; a repeated key keeps the last
                        // row read, and a null or non-string column throws, making the whole read
                        // null.
                        result[rdr.GetString(0)] = rdr.GetString(1);
                    }
                    return result;
                }
            }
            catch { return null; }
        }
    }
}
