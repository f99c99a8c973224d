/*
 * Polls a SQL Server database for the banners whose show window covers the current time, and
 * passes the list to a callback when it changes. A DispatcherTimer tick queues a BackgroundWorker,
 * whose DoWork reconnects if needed and reads lib_Banners. Its completed handler then compares the
 * result with the last list and stores it. The connection, the error flag, the cached table check
 * and the last list persist across ticks, guarded by locker. Banner holds one row with its image
 * already decoded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RfidStation.Utils
{
    public class BannersWorker
    {
        private readonly DispatcherTimer _timer; // таймер

        private string  _connectionString = "";
        /// <summary>
        /// Last list reported; null until the first non-null result, so that result always reaches
        /// the callback.
        /// </summary>
        private List<Banner> _value;

        private SqlConnection _db;
        private object locker = new object();
        private BackgroundWorker _bwCheckData; //performance issue

        private UpdateBannerInfoCallback _updateInfoCallback;
        private bool _isError;

        /// <summary>
        /// Null means the table check has not succeeded yet and is retried on each load; true or
        /// false is then kept for the worker's lifetime, and false stops all banner queries.
        /// </summary>
        private bool? _isUseBanners;

        public BannersWorker(string connectionString, UpdateBannerInfoCallback infoUpdated, TimeSpan checkInterval)
        {
            _connectionString = connectionString;
            _updateInfoCallback = infoUpdated;
            _db = new SqlConnection(_connectionString);
            _bwCheckData = new BackgroundWorker();
            _bwCheckData.DoWork += _bwCheckData_DoWork;
            _bwCheckData.RunWorkerCompleted += _bwCheckData_RunWorkerCompleted;
            _timer = new DispatcherTimer();
            _timer.Interval = checkInterval;
            _timer.Tick += TimerOnTick;
            // Runs the first poll at once rather than after one interval.
            TimerOnTick(this, null);
            _timer.Start();
        }

        private void _bwCheckData_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (locker)
            {
                // A null result (no connection, no table or any error) keeps the previous list and
                // skips the callback.
                if (e.Result == null) return;
                var result = (List<Banner>)e.Result;
                // Notifies only when the banners differ by Banner.Equals, so a new image under the
                // same Id and dates goes unreported; the list is stored either way.
                if (!IsEquals(_value, result)) _updateInfoCallback(result);
                _value = result;
            }
        }

        /// <summary>
        /// Null on either side counts as different. Except drops every item of list1 also found in
        /// list2; with equal counts an empty remainder means equal. Example: [1,2] against [1,3]
        /// leaves 2, so they differ.
        /// </summary>
        private bool IsEquals(List<Banner> list1, List<Banner> list2)
        {
            return list1 != null && list2 != null &&
                    list1.Count == list2.Count && !list1.Except(list2).Any();
        }

        private void _bwCheckData_DoWork(object sender, DoWorkEventArgs e)
        {
            lock (locker)
            {
                // Holds locker for the whole database round trip, so the completed handler and the
                // next tick wait for it.
                e.Result = ExecuteTick();
            }
        }

        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            // приостанавливаем таймер на время ожидания операции и выполняем опрос
            try
            {
                _timer.Stop();
                // The finally restarts the timer right after the worker is queued, not when it
                // finishes; if the worker is still busy, RunWorkerAsync throws, the catch swallows
                // it and that tick is skipped.
                lock (locker) { _bwCheckData.RunWorkerAsync(); }
            }
            catch { }
            finally { _timer.Start(); } // включаем таймер обратно
        }

        /// <summary>
        /// основная операция, выполняемая на каждом "тике" таймера
        /// </summary>
        private List<Banner> ExecuteTick()
        {
            return ExecuteCommand();
        }

        /// <summary>
        /// рабочая операция, выполняемая на каждом тике таймера
        /// </summary>
        private List<Banner> ExecuteCommand()
        {
            List<Banner> result = new List<Banner>();
            lock (_db)
            {
                    result = LoadBanners();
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
                    // With no connection string, Reconnect returns false and every load returns
                    // null.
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
            if (_connectionString == "")
                return false;

            // A new connection is built only when the current one is not open or the last attempt
            // failed; otherwise the open one is reused.
            if (!IsDbOpened || _isError)
            {
                // Adds a semicolon before the timeout only if needed: "Server=s" becomes
                // "Server=s;Connection Timeout=2;". _isError is cleared only after a successful
                // open.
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


        public List<Banner> LoadBanners()
        {
            List<Banner> result = new List<Banner>();
            // Null here and below means no new information: the completed handler keeps the
            // previous list and skips the callback.
            if (!Reconnect()) return null;
            try
            {
                if (!_isUseBanners.HasValue) _isUseBanners = CheckIsBannersUsed();
                if (_isUseBanners != true) return null;

                // Selects banners already started and not yet ended at the local time passed as
                // @now; the 2-second command timeout bounds how long a stalled query holds locker.
                SqlCommand cmd = new SqlCommand("Select * from lib_Banners where StartShowDate <= @now and (EndShowDate is null or EndShowDate > @now)", _db);
                cmd.CommandTimeout = 2;
                cmd.Parameters.Add("@now", SqlDbType.DateTime).Value = DateTime.Now;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    // No rows returns the empty list, so the callback clears the banners shown.
                    if (!rdr.HasRows)
                        return result;

                    while (rdr.Read())
                    {
                        int id = (int)rdr["Id"];
                        // A DBNull in Id, Image or StartShowDate makes these casts throw, and the
                        // catch turns the whole load into null rather than skipping the row.
                        byte[] imageSource = (byte[])rdr["Image"];
                        DateTime? start = (DateTime?)rdr["StartShowDate"];
                        // Index 3 assumes EndShowDate is the fourth column returned by Select *.
                        DateTime? finish =  rdr.IsDBNull(3) ? (DateTime?)null : (DateTime?)rdr["EndShowDate"];

                        var banner = new Banner(id, imageSource, start, finish);
                        result.Add(banner);
                    }
                    return result;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private bool? CheckIsBannersUsed() 
        {
            string cmdText = "IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'lib_Banners') select 1 else select 0";
            try
            {
                SqlCommand cmd = new SqlCommand(cmdText, _db);
                cmd.CommandTimeout = 2;
                // True when the table exists, false when not, null when the query fails so the
                // check runs again.
                return (int)(cmd.ExecuteScalar()) == 1;
            }
            catch 
            {
                return null;
            }
        }
    }

 
    public class Banner
    {
        byte[] _imageData;

        public int Id { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public System.Windows.Media.Imaging.BitmapImage ImageSource { get; set; }

        /// <summary>
        /// OnLoad caching reads the whole stream during EndInit, so the MemoryStream can be
        /// disposed afterward. Freeze lets the image, built on the worker thread, be used from the
        /// UI thread. Null or empty bytes and undecodable data give null.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage LoadImage(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
                return null; var image = new System.Windows.Media.Imaging.BitmapImage(); try
            {
                using (var mem = new System.IO.MemoryStream(imageData))
                {
                    mem.Position = 0;
                    image.BeginInit();
                    image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.UriSource = null;
                    image.StreamSource = mem;
                    image.EndInit();
                }
                image.Freeze();
                return image;
            
            }
            catch { return null; }
        }

        public Banner(int id, byte[] imagedata, DateTime? start, DateTime? finish)
        {
            Id = id;
            _imageData = imagedata;
            StartDate = start;
            FinishDate = finish;
            ImageSource = LoadImage(_imageData); 
        }

        /// <summary>
        /// Banners match when Id, StartDate and FinishDate are equal, two null FinishDates counting
        /// as equal; image bytes are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType()) return false;
            Banner other = (Banner)obj;

            if (this.Id == other.Id && this.StartDate == other.StartDate)
            {
                if (this.FinishDate == null && other.FinishDate == null) return true;
                if (this.FinishDate == null || other.FinishDate == null) return false;
                return this.FinishDate == other.FinishDate;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // A constant hash puts every banner in one bucket, so equal banners always share a
            // hash, as Except needs.
            return 34;
        }
    }

	}
