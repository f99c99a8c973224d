/*
 * Checks SIP2 message framing without a server. Requests get a sequence number and a checksum,
 * replies are refused on a bad checksum or a mismatched message id, and StringParser.GetField cuts
 * out variable fields.
 */
using System.Text;
using RfidStation;
using RfidStation.Utils.SIP2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RfidStation.Tests
{
    public class Sip2MessageTests
    {
        public Sip2MessageTests()
        {
            Params.Enc = Encoding.UTF8;
            Params.IgnoreCheckSum = false;
        }

        [Fact]
        public void RequestCarriesAcceptedChecksum()
        {
            var request = new Login("station", "secret").CreateRequest(3);

            Assert.StartsWith("9300CNstation|COsecret|CP", request);
            // The sequence number passed to CreateRequest appears as AY just before the AZ
            // checksum trailer.
            Assert.Contains("|AY3AZ", request);
            Assert.True(CheckSum.IsCheckSumCorrect(request));
            Assert.False(CheckSum.IsCheckSumCorrect(request.Replace("station", "stationx")));
            // A message without an AZ trailer fails the check.
            Assert.False(CheckSum.IsCheckSumCorrect("9300CNstation|AY3"));
        }

        [Fact]
        public void ReplyWithWrongChecksumOrIdIsRefused()
        {
            var good = CheckSum.CheckSumAdd("98YYYNYN01000320240101    1200002.00AOlib|AY1");
            var status = new ScStatus();
            Assert.True(status.ParseResponse(good));
            Assert.True(status.IsOnline);

            // Overwriting the last four characters, the checksum value, breaks validation.
            var badSum = good.Substring(0, good.Length - 4) + "0000";
            Assert.False(new ScStatus().ParseResponse(badSum));
            // A status reply handed to Login is refused because its message id does not match.
            Assert.False(new Login("a", "b").ParseResponse(good));

            var checkIn = new CheckIn("B1");
            // The reply parses, but it names item B2 while the command asked for B1, so the
            // check-in is not counted as done.
            Assert.True(checkIn.ParseResponse(CheckSum.CheckSumAdd("101YNN20240101    120000AOlib|ABB2|AQx|AY1")));
            Assert.False(checkIn.IsCheckInOk);
        }

        [Fact]
        public void ChecksumTrailerIsFoundAfterAzInText()
        {
            // The field value AZBUKA contains "AZ", yet the checksum must still be taken from the
            // trailer.
            Assert.True(CheckSum.IsCheckSumCorrect(CheckSum.CheckSumAdd("1803020120240101    120000AOlib|ABB1|AJAZBUKA|AY1")));
        }

        [Fact]
        public void GetFieldCutsFieldsAsCallersNeed()
        {
            var reply = "64  Y           01520240101    1200000001000000000000AOlib|AAp1|AEIvanov I.|BFstud|CQY|AUb1|AUb2|AY1AZ0000";

            Assert.Equal("Ivanov I.", StringParser.GetField(reply, "AE"));
            Assert.Equal("lib", StringParser.GetField(reply, "AO"));
            Assert.Equal("Y", StringParser.GetField(reply, "CQ", 1));
            Assert.Equal("b1", StringParser.GetField(reply, "AU"));
            // A field that is absent gives an empty string.
            Assert.Equal("", StringParser.GetField(reply, "BE"));
            // AE inside a reply too short for the fixed header is not taken as a field.
            Assert.Equal("", StringParser.GetField("64AEname", "AE"));
        }
    }
}
