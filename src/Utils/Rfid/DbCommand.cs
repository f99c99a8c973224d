/*
 * Carries one database command together with its tag and handler.
 */
using RfidStation.Utils.Enums;
using RfidStation.Utils.SIP2;

namespace RfidStation.Utils.Rfid
{
    public class DbCommand
    {
        public DBCommands Cmd; 
        public TagInfo Tag; 
        public UserBooksHandler handler;
    }
}
