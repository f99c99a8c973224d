/*
 * Pairs an RfidCommands value with the tag it applies to.
 */
using RfidStation.Utils.Enums;

namespace RfidStation.Utils.Rfid
{
    public class RfidCommand
    {
        public RfidCommands Cmd;
        public TagInfo Tag;
    }
}
