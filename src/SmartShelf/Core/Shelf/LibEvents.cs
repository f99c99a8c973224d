/*
 * Event codes for shelf book movement, returns, reader and database failures, plus a callback
 * delegate taking two pointer-sized unsigned values.
 */
using System;

namespace SmartShelf.Core.Shelf
{
    public enum Events
    {
        BookIn = 22,
        BookOut = 24,

        BookReturnOk = 20,
        BookReturnError = 36,

        /// <summary>
        /// Ошибка при работе с ридером
        /// </summary>
        ReaderError = 19,

        DbError = 18,
    }
}

namespace SmartShelf.Core.Shelf.Rfid
{
    public delegate void RFIDLIB_EVENT_CALLBACK(UIntPtr wparam, UIntPtr lparam);
}
