/*
 * Declares P/Invoke entry points into the native EasyBook RFID library and a nested card-reader
 * mode enum. Each call returns an int status and addresses a reader by number, defaulting to
 * reader 1. Results come back through ref parameters or caller-supplied StringBuilder buffers.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace RfidStation
{
    public static class Readers
    {
        [DllImport("EasyBook_Rfid.dll")]
        public static extern int IsReaderOnline(ref int stateOk, int readerNo = 1);

        /// <summary>
        /// The StringBuilder data buffer must already have enough capacity, because the marshaller
        /// hands native code a buffer only as large as that capacity.
        /// </summary>
        [DllImport("EasyBook_Rfid.dll")]
        public static extern int RfidReadDataByCfgPtr(ref int tagsCount, System.Text.StringBuilder data, 
            int readerNo = 1, int fullDm = 0, int eas=0, int readTypeId=-1);

        [DllImport("EasyBook_Rfid.dll")]
        public static extern int RfidEASGetPtr(System.Text.StringBuilder uid, ref byte value, int readerNo = 1);

        [DllImport("EasyBook_Rfid.dll")]
        public static extern int RfidEASSetPtr(System.Text.StringBuilder uid, byte value, int readerNo = 1);

        /// <summary>
        /// bytesCount says how many bytes to read; the data buffer must be able to hold them.
        /// </summary>
        [DllImport("EasyBook_Rfid.dll")]
        public static extern int RfidDM15RawReadPtr(System.Text.StringBuilder uid, int bytesCount, 
            System.Text.StringBuilder data, int readerMo = 1);

        [DllImport("EasyBook_RFid.dll")]
        public static extern int ReaderPowerSet(byte value, int readerNo = 1);

        [DllImport("EasyBook_RFid.dll")]
        public static extern int ReaderPowerGet(ref byte value, int readerNo = 1);

        /// <summary>
        /// No member sets a value, so InsertCard is 0 and ApplyCard is 1.
        /// </summary>
        public enum CardReaderModes
        {
            InsertCard,
            ApplyCard
        }
    }
}
