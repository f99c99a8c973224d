/*
 * Runs the station's SIP2 commands end to end. The constructor resets the static Params, writes a
 * small data file, starts AcsServer on port 0 and connects a Client to the port the server
 * reports. Tests send commands through Send and read the parsed results from the same command
 * object. xUnit builds a new instance for each test, so every test starts from the unmodified data
 * file. Dispose disconnects, stops the server and deletes the directory.
 */
using System;
using System.IO;
using System.Text;
using RfidStation;
using RfidStation.Utils.SIP2;
using Sip2Acs;
using Xunit;

namespace RfidStation.Tests
{
    // The station's SIP2 client and commands against the SIP2 stand-in on a free loopback port.
    public class Sip2ClientTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sip2acs-" + Guid.NewGuid().ToString("N"));
        private readonly AcsServer _server;
        private readonly Client _client;

        /// <summary>
        /// Params is static and shared with other test classes, so each setting is reset here
        /// rather than left as an earlier test set it.
        /// </summary>
        public Sip2ClientTests()
        {
            Params.Enc = Encoding.UTF8;
            Params.UseUtf8 = false;
            Params.IgnoreCheckSum = false;
            Params.DbIp2 = null;
            Params.DbName = "lib";
            Params.Cp = "";
            Params.DateReturn1 = null;
            Params.DateReturn2 = null;
            Params.UseUnivercityFormat = false;
            Params.DateReturnCount = 14;
            Directory.CreateDirectory(_dir);
            var data = Path.Combine(_dir, "data.txt");
            File.WriteAllLines(data, new[]
            {
                "A|lib|station|secret",
                "P|1001|Петрова Мария|1234|student|maria@example.org|B3|B4,B5",
                "P|1002|John Smith||staff||",
                "I|B1|Война и мир|84(2Рос=Рус)1/Т56|Абонемент||",
                "I|B2|Dune|84(7Сое)/H51|Абонемент|1002|20990101",
                "I|B6|Солярис|84(4Пол)/Л49|Абонемент|1001|20200110"
            }, Encoding.UTF8);
            _server = new AcsServer(data);
            // Port 0 lets the OS pick a free port, which is read back through _server.Port.
            _server.Start(0);
            _client = new Client("127.0.0.1", _server.Port);
            Assert.True(_client.Connect());
        }

        public void Dispose()
        {
            _client.Disconnect();
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Asserts only that the exchange went through; whether the server granted the request
        /// shows in the returned command's flags.
        /// </summary>
        private T Send<T>(T cmd) where T : ICommand
        {
            Assert.True(_client.SendCommand(cmd));
            return cmd;
        }

        [Fact]
        public void LoginAndStatus()
        {
            Assert.True(Send(new Login("station", "secret")).IsLoginOk);
            Assert.False(Send(new Login("station", "wrong")).IsLoginOk);
            Assert.True(Send(new ScStatus()).IsOnline);
        }

        [Fact]
        public void PatronInformationAnswersEachSummaryFlag()
        {
            var info = Send(new UserInfo("1001", "1234"));
            Assert.Equal("Петрова Мария", info.UserName);
            Assert.True(info.IsPinOk);
            Assert.Equal("student", info.UserCategory);
            Assert.Equal("maria@example.org", info.EMail);
            Assert.True(info.hasOverdueBooks);
            Assert.Equal(new[] {"B6"}, info.BookIds);
            Assert.Equal(new[] {"B3"}, Send(new UserInfo("1001", "", UserInfo.UserBooksTypes.Orders)).BookIds);
            // A wrong PIN still yields the recommendation list.
            Assert.Equal(new[] {"B4", "B5"}, Send(new UserInfo("1001", "0000", UserInfo.UserBooksTypes.Recommends)).BookIds);
            Assert.False(Send(new UserInfo("1002", "")).hasOverdueBooks);
            // An unknown patron is not a send failure; the reply just has an empty name.
            Assert.Equal("", Send(new UserInfo("9999", "")).UserName);
        }

        [Fact]
        public void TakeRenewAndReturn()
        {
            var take = Send(new CheckOut("1001", "B1"));
            Assert.True(take.IsCheckOutOk);
            var book = Send(new BookInfo("B1"));
            // The item reports state 4 after checkout and state 3 after the check-in further down.
            Assert.Equal(4, book.State);
            Assert.Equal("1001", book.Owner);
            Assert.Equal("Война и мир", book.BookName);
            Assert.Equal("84(2Рос=Рус)1/Т56", book.Shifr);
            Assert.Equal(take.DateReturn.Date, book.DueDate);
            Assert.Equal(new[] {"B1", "B6"}, Send(new UserInfo("1001", "")).BookIds);

            var date = DateTime.Today.AddDays(30);
            // A renewal by a patron who does not hold the item is refused.
            Assert.False(Send(new RfidStation.SIP2.Renew("1002", "B1", date)).IsRenewOk);
            var renew = Send(new RfidStation.SIP2.Renew("1001", "B1", date));
            Assert.True(renew.IsRenewOk);
            Assert.Equal(date, renew.NewReturnDate);
            Assert.Equal(date, Send(new BookInfo("B1")).DueDate);

            Assert.True(Send(new CheckIn("B1")).IsCheckInOk);
            Assert.Equal(3, Send(new BookInfo("B1")).State);
            Assert.Equal(new[] {"B6"}, Send(new UserInfo("1001", "")).BookIds);
            // Checking in an item a second time and renewing a returned item are both refused.
            Assert.False(Send(new CheckIn("B1")).IsCheckInOk);
            Assert.False(Send(new RfidStation.SIP2.Renew("1001", "B1", date)).IsRenewOk);
        }

        [Fact]
        public void CheckoutOfUnknownOrForeignItemIsRefused()
        {
            Assert.False(Send(new CheckOut("1001", "NOPE")).IsCheckOutOk);
            // B2 is held by 1002, so 1001 cannot take it and its holder stays unchanged.
            Assert.False(Send(new CheckOut("1001", "B2")).IsCheckOutOk);
            Assert.Equal("1002", Send(new BookInfo("B2")).Owner);
            Assert.Equal("", Send(new BookInfo("NOPE")).BookName);
        }
    }
}
