/*
 * RFID commands, DM card kinds, database command and worker-mode codes, and a delegate for user
 * book lists.
 */
using System.Collections.Generic;

namespace RfidStation.Utils.Rfid
{
    public enum RfidCommands
    {
        EasSet,

        DMRead
    }

    public enum DmCardType
    {
        UserCard,

        BookCard,

        Unknown
    }

    public enum DBCommands
    {
        SetReturn = 0,
        GetInfo,
        SetTake,
        SetRenew,
        GetUserBooks,
        GetOrderedBooks,
        GetRecBooks
    }

    /// <summary>
    /// Values do not match DBCommands by name: Renew is 4 here, while SetRenew is 3.
    /// </summary>
    public enum DBWorkerModes
    {
        Default = 0,
        Return = 1,
        Take = 2,
        GetBooks = 3,
        Renew
    }

    public delegate void UserBooksHandler(IEnumerable<string> els, Utils.Rfid.DBCommands cmd);
}
