/*
 * Polls the shared reader on a background thread every 50 ms and listens to an optional serial
 * barcode scanner. Both sources register what they read in TagStore. For new items still named
 * with the Loading resource, they call store.OnAdd and queue a GetInfo command on dbworker. Start
 * and Stop switch the polling flag and open or close the serial port, and dbworker must be set
 * before either source delivers a tag.
 */
using RfidStation.Utils.Enums;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows;
using System;
using System.Collections.Generic;

namespace RfidStation.Utils.Rfid
{
    public class RfidWorker
    {
        /// <summary>
        /// Created only when Params.BarcodeScannerComPort is set, at 115200 baud with 5-second
        /// timeouts; Start opens it.
        /// </summary>
        private readonly SerialPort _serialPort;
        /// <summary>
        /// Collects scanner bytes across DataReceived events until a carriage return ends the code.
        /// </summary>
        private string _lastBarcodeString;
        private List<string> bookOut = new List<string>();
        public Reader reader;
        public int countSns;
        public int CountTryReadDm { get; set; }
        /// <summary>
        /// Stays false until a poll iteration throws out of GetSns; after that it stays set.
        /// </summary>
        public bool IsReaderOpened => !isError;

        private bool isStarted;
        private TagStore store;
        public DBWorker dbworker;
        private bool isError;
        
        public Thread rfidThread;

        public RfidWorker(int countTryReadDm, TagStore store)
        {
            rfidThread = new Thread(RfidWorks) { IsBackground = true, Name = "RFID[" + App.RfidId + "]" };
            App.RfidId++;

            reader = App.Reader;
            CountTryReadDm = countTryReadDm;
            this.store = store;
            if (!string.IsNullOrEmpty(Params.BarcodeScannerComPort))
            {
                _serialPort = new SerialPort(Params.BarcodeScannerComPort, 115200) { Handshake = Handshake.None, ReadTimeout = 5000, WriteTimeout = 5000};
                _serialPort.DataReceived += SerialPortOnDataReceived;
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread. Example: "12" and then "34\r" build "1234\r",
        /// which is trimmed to "1234" and used as both the serial and the PrimaryId.
        /// </summary>
        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] bytes = new byte[_serialPort.BytesToRead];
            _serialPort.Read(bytes, 0, bytes.Length);
            _lastBarcodeString += Encoding.Default.GetString(bytes);
            if (!_lastBarcodeString.EndsWith("\r")) return;
            

            _lastBarcodeString = _lastBarcodeString.TrimEnd('\r');

            TagInfo tag = store.SetSnDM(_lastBarcodeString, new DmData
            {
                CardType = DmCardType.BookCard, IsDm2Type = false, PrimaryId = _lastBarcodeString
            }, true, out bool isRegisterQuery);
            _lastBarcodeString = "";

            // Only tags that have an id, still show the Loading name, and are not a register query
            // get queued.
            if (tag.Id == null || tag.Name != (string) Application.Current.Resources["Loading"]||isRegisterQuery) return;

            tag.IsBarcode = true;
            store.OnAdd(tag);
            dbworker.DbCommands.Push(new DbCommand { Cmd = DBCommands.GetInfo, Tag = tag });
        }

        /// <summary>
        /// A second Start while polling is a no-op, and a port open failure is ignored, leaving the
        /// scanner silent.
        /// </summary>
        public RfidWorker Start()
        {
            if (!isStarted && !rfidThread.IsAlive)
            {
                isStarted = true;
                // A thread that has run to its end cannot start again, so after Stop a new one polls.
                if ((rfidThread.ThreadState & ThreadState.Stopped) != 0)
                    rfidThread = new Thread(RfidWorks) { IsBackground = true, Name = rfidThread.Name };
                rfidThread.Start();
                try
                {
                    if (_serialPort?.IsOpen != true)
                    {
                        _serialPort?.Open();
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return this;
        }

        public RfidWorker Stop()
        {
            // Clearing the flag lets RfidWorks leave its loop after the current pass; the thread
            // is not joined.
            isStarted = false;
            try
            {
                if (_serialPort?.IsOpen ?? false)
                {
                    _serialPort?.Close();
                }
                reader.ClearLists();
            }
            catch
            {
                // ignored
            }

            return this;
        }

        /// <summary>
        /// Reader errors leave an empty map. countSns records how many entries this pass found.
        /// </summary>
        private void GetSns()
        {
            Dictionary<string, DmData> snDms=new Dictionary<string, DmData>();
            try
            {
                try
                {
                    snDms = reader.GetSnDms();
                }
                catch (Exception)
                {
                }
                countSns = snDms.Count;

                TagInfo tag;
                foreach (var snDm in snDms)
                {
                    if (snDm.Value == null)
                    {
                        // A serial-only entry that matches the signed-in user's card is skipped,
                        // so the card is not registered as an item.
                        if (snDm.Key == App.CurrentUser?.CardUid) continue;
                    }
                    tag = store.SetSnDM(snDm.Key, snDm.Value, false, out bool isRegisterQuery);
                    if (tag.Id != null && tag.Name == (string)Application.Current.Resources["Loading"]&&!isRegisterQuery)
                    {
                        store.OnAdd(tag);
                        dbworker.DbCommands.Push(new DbCommand { Cmd = DBCommands.GetInfo, Tag = tag });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs until Stop clears isStarted. A throwing iteration sets isError and the loop goes
        /// on.
        /// </summary>
        private void RfidWorks()
        {
            while (isStarted)
            {
                try
                {
                    Thread.Sleep(50);
                    GetSns();
                }
                catch
                {
                    isError = true;
                }
            }
        }
    }
}
