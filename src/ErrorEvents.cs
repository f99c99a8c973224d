/*
 * Numeric codes for printer, connection and RFID failures; casts yield 11, 12, 14 and 15.
 */
namespace RfidStation
{
    public enum ErrorEvents
    {
        PrinterPageError = 11,

        PrinterError = 12,
        ConnectToAbisError = 14,
        RfidError = 15,
    }
}
