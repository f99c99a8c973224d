/*
 * Statistics event codes numbered upward from 30, so BookRenew is 35.
 */
namespace RfidStation
{
    public enum StatEvents
    {
        BookReturn = 30,
        BookOut,
        VisitorLogIn,
        VisitorLogOut,
        VisitorPrint,
        BookRenew,
    }
}
