/*
 * Checks SpecDmMode.GetBookId against several tag byte layouts, expecting a decimal number,
 * letters, hex digits or UTF-8 text. For data it cannot read, it must return null rather than
 * throw.
 */
using RfidStation.Utils.Rfid;
using Xunit;

namespace RfidStation.Tests
{
    public class TagDataTests
    {
        [Fact]
        public void BookIdDecodesEachEncoding()
        {
            Assert.Equal("256", SpecDmMode.GetBookId(new byte[] { 0x10, 0x02, 0x01, 0x00, 0xFF }));
            Assert.Equal("AB", SpecDmMode.GetBookId(new byte[] { 0x40, 0x02, 0x04, 0x20 }));
            Assert.Equal("0A1B", SpecDmMode.GetBookId(new byte[] { 0x20, 0x02, 0x0A, 0x1B }));
            Assert.Equal("Книга", SpecDmMode.GetBookId(new byte[] { 0x70, 0x0A, 0xD0, 0x9A, 0xD0, 0xBD, 0xD0, 0xB8, 0xD0, 0xB3, 0xD0, 0xB0 }));
        }

        [Fact]
        public void NumericIdIsUnsigned()
        {
            // A lone 0xFF byte must give 255, not -1, so bytes are read as unsigned; Decode gives
            // the same value here.
            Assert.Equal("255", SpecDmMode.GetBookId(new byte[] { 0x10, 0x01, 0xFF }));
            Assert.Equal("255", SpecDmMode.Decode(new byte[] { 0x11, 0x01, 0xFF }));
        }

        [Fact]
        public void BookIdRefusesShortOrUnknownData()
        {
            // Each of these inputs must give null.
            Assert.Null(SpecDmMode.GetBookId(new byte[] { 0x10 }));
            Assert.Null(SpecDmMode.GetBookId(new byte[] { 0x10, 0x05, 0x01 }));
            Assert.Null(SpecDmMode.GetBookId(new byte[] { 0x00, 0x01, 0x01 }));
        }
    }
}
