// A stand-in for a library system's SIP2 server (the ACS side), used because no SIP2 server can be
// had here. It answers the messages the station sends (93, 99, 63, 17, 11, 09, 29) from the patrons
// and items of a data file (see sample-data.txt), keeping changes in memory only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Sip2Acs
{
    /// <summary>
    /// The 98 reply is a fixed string: its status flags, timeout, retry count and the protocol
    /// version it gives (2.00) never change, while a real SIP2 server reports its current state in
    /// them.
    /// </summary>
    public class AcsServer : IDisposable
    {
        private class Patron
        {
            public string Id, Name, Pin, Category, Email;
            public string[] Orders, Recommends;
        }

        private class Item
        {
            public string Id, Title, CallNumber, Place, Holder;
            public DateTime Due;
        }

        private readonly List<string[]> _accounts = new List<string[]>();
        private readonly Dictionary<string, Patron> _patrons = new Dictionary<string, Patron>();
        private readonly List<Item> _items = new List<Item>();
        private readonly object _lock = new object();
        private TcpListener _listener;

        public int Port { get; private set; }

        public AcsServer(string dataFile)
        {
            foreach (var line in File.ReadAllLines(dataFile, Encoding.UTF8))
            {
                if (line.Trim() == "" || line.StartsWith("#"))
                    continue;
                var f = line.Split('|').Concat(Enumerable.Repeat("", 8)).ToArray();
                if (f[0] == "A")
                    _accounts.Add(new[] {f[1], f[2], f[3]});
                else if (f[0] == "P")
                    _patrons[f[1]] = new Patron {Id = f[1], Name = f[2], Pin = f[3], Category = f[4], Email = f[5],
                        Orders = Ids(f[6]), Recommends = Ids(f[7])};
                else if (f[0] == "I")
                    _items.Add(new Item {Id = f[1], Title = f[2], CallNumber = f[3], Place = f[4], Holder = f[5],
                        Due = f[6] == "" ? DateTime.MinValue : DateTime.ParseExact(f[6], "yyyyMMdd", null)});
            }
        }

        private static string[] Ids(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Listens on 127.0.0.1; port 0 takes a free port, then read Port.</summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint) _listener.LocalEndpoint).Port;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = await _listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    _ = Task.Run(() => Serve(c));
                }
            });
        }

        public void Dispose() => _listener?.Stop();

        // Reads messages ending in '\r' and writes each whole reply in one write.
        private void Serve(TcpClient c)
        {
            using (c)
            using (var s = c.GetStream())
            {
                var msg = new List<byte>();
                var buf = new byte[4096];
                int n;
                try
                {
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        for (var i = 0; i < n; i++)
                        {
                            if (buf[i] == '\n')
                                continue;
                            if (buf[i] != '\r')
                            {
                                msg.Add(buf[i]);
                                continue;
                            }
                            var reply = Answer(Encoding.UTF8.GetString(msg.ToArray()));
                            msg.Clear();
                            var data = Encoding.UTF8.GetBytes(reply + "\r");
                            s.Write(data, 0, data.Length);
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // The negated byte sum of the UTF-8 text up to and including "AZ", last four hex digits.
        private static string Sum(string text) =>
            ((-Encoding.UTF8.GetBytes(text).Sum(b => (int) b)) & 0xFFFF).ToString("X4");

        private static string Sip(DateTime d) => d.ToString("yyyyMMdd    HHmmss");

        private static string Seal(string reply, string seq)
        {
            reply += (seq == null ? "" : "AY" + seq) + "AZ";
            return reply + Sum(reply);
        }

        private static readonly Dictionary<string, int> FixedLength = new Dictionary<string, int>
        {
            {"93", 4}, {"99", 10}, {"63", 33}, {"17", 20}, {"11", 40}, {"09", 39}, {"29", 40}
        };

        public string Answer(string request)
        {
            var body = request;
            var az = body.LastIndexOf("AZ", StringComparison.Ordinal);
            if (az >= 0 && az == body.Length - 6)
            {
                if (Sum(body.Substring(0, az + 2)) != body.Substring(az + 2))
                    return Seal("96", null);
                body = body.Substring(0, az);
            }
            string seq = null;
            if (body.Length >= 3 && body[body.Length - 3] == 'A' && body[body.Length - 2] == 'Y' && char.IsDigit(body[body.Length - 1]))
            {
                seq = body.Substring(body.Length - 1);
                body = body.Substring(0, body.Length - 3);
            }
            var code = body.Length >= 2 ? body.Substring(0, 2) : "";
            if (!FixedLength.TryGetValue(code, out var len) || body.Length < len)
                return Seal("96", null);

            var f = new Dictionary<string, string>();
            foreach (var part in body.Substring(len).Split('|'))
            {
                if (part.Length >= 2 && !f.ContainsKey(part.Substring(0, 2)))
                    f[part.Substring(0, 2)] = part.Substring(2);
            }
            string F(string id) => f.TryGetValue(id, out var v) ? v : "";
            var now = Sip(DateTime.Now);
            var inst = _accounts.Count > 0 ? _accounts[0][0] : "";

            lock (_lock)
            {
                switch (code)
                {
                    case "93":
                    {
                        var ok = _accounts.Any(a => a[1] == F("CN") && a[2] == F("CO"));
                        return Seal("94" + (ok ? "1" : "0"), seq);
                    }
                    case "99":
                        return Seal("98YYYYNN010003" + now + "2.00AO" + inst + "|AMSIP2 stand-in|", seq);
                    case "63":
                        return PatronInfo(body, F("AO"), F("AA"), F("AD"), seq);
                    case "17":
                        return ItemInfo(F("AB"), now, seq);
                    case "11":
                        return CheckOut(F("AO"), F("AA"), F("AB"), body.Substring(22, 18), now, seq);
                    case "09":
                        return CheckIn(F("AO"), F("AB"), now, seq);
                    default:
                        return Renew(F("AO"), F("AA"), F("AB"), body.Substring(22, 18), now, seq);
                }
            }
        }

        private Item FindItem(string id) => _items.FirstOrDefault(i => i.Id == id);

        private static string Due(Item i) => i.Holder == "" ? "" : i.Due.ToString("yyyyMMdd");

        // The station's due date from the request (its "nb due date"), or 14 days on.
        private static DateTime DueFrom(string sipDate, DateTime from) =>
            DateTime.TryParseExact(sipDate, "yyyyMMdd    HHmmss", null, DateTimeStyles.None, out var d) ? d.Date : from.Date.AddDays(14);

        private string PatronInfo(string body, string ao, string id, string pin, string seq)
        {
            _patrons.TryGetValue(id, out var p);
            var summary = body.Substring(23, 10);
            var charged = _items.Where(i => p != null && i.Holder == p.Id).ToList();
            var overdue = charged.Count(i => i.Due < DateTime.Today);
            var orders = p?.Orders ?? new string[0];
            var recommends = p?.Recommends ?? new string[0];
            // The fine and recall counts are always 0000, and any known patron gets a blank
            // 14-character status, while a real SIP2 server fills these from the patron's account.
            var r = new StringBuilder("64" + (p == null ? "YYYY          " : "              ") + body.Substring(2, 3) +
                Sip(DateTime.Now) + orders.Length.ToString("D4") + overdue.ToString("D4") + charged.Count.ToString("D4") +
                "0000" + "0000" + recommends.Length.ToString("D4"));
            r.Append("AO" + ao + "|AA" + id + "|AE" + p?.Name + "|BL" + (p == null ? "N" : "Y") + "|CQ" +
                (p != null && p.Pin == pin ? "Y" : "N") + "|");
            if (p != null)
                r.Append("BE" + p.Email + "|BF" + p.Category + "|");
            // Only summary positions 0, 2 and 5 are answered, as AS, AU and CD fields. Overdue,
            // fine and recall lists asked for in positions 1, 3 and 4 are never sent, unlike a
            // full SIP2 server, which returns them as AT, AV and BU fields.
            if (summary[0] == 'Y')
                r.Append(string.Concat(orders.Select(o => "AS" + o + "|")));
            if (summary[2] == 'Y')
                r.Append(string.Concat(charged.Select(i => "AU" + i.Id + "|")));
            if (summary[5] == 'Y')
                r.Append(string.Concat(recommends.Select(o => "CD" + o + "|")));
            return Seal(r.ToString(), seq);
        }

        private string ItemInfo(string id, string now, string seq)
        {
            var i = FindItem(id);
            if (i == null)
                return Seal("18010001" + now + "AB" + id + "|AJ|", seq);
            return Seal("18" + (i.Holder == "" ? "03" : "04") + "0101" + now + "AB" + i.Id + "|AJ" + i.Title + "|AQ" +
                i.Place + "|CH" + i.CallNumber + ":: " + i.Id + "|" + (i.Holder == "" ? "" : "AH" + Due(i) + "|BG" + i.Holder + "|"), seq);
        }

        private string CheckOut(string ao, string patron, string id, string dueDate, string now, string seq)
        {
            var i = FindItem(id);
            var ok = i != null && _patrons.ContainsKey(patron) && (i.Holder == "" || i.Holder == patron);
            if (ok)
            {
                i.Holder = patron;
                i.Due = DueFrom(dueDate, DateTime.Now);
            }
            return Seal("12" + (ok ? "1NUY" : "0NUN") + now + "AO" + ao + "|AA" + patron + "|AB" + id + "|AJ" + i?.Title +
                "|AH" + (ok ? Due(i) : "") + "|" + (ok ? "" : "AFItem cannot be checked out|"), seq);
        }

        private string CheckIn(string ao, string id, string now, string seq)
        {
            var i = FindItem(id);
            var ok = i != null && i.Holder != "";
            if (ok)
                i.Holder = "";
            return Seal("10" + (ok ? "1YUN" : "0NUN") + now + "AO" + ao + "|AB" + id + "|AQ" + i?.Place + "|AJ" + i?.Title +
                "|" + (ok ? "" : "AFItem is not checked out|"), seq);
        }

        private string Renew(string ao, string patron, string id, string dueDate, string now, string seq)
        {
            var i = FindItem(id);
            var ok = i != null && i.Holder != "" && i.Holder == patron;
            if (ok)
                i.Due = DueFrom(dueDate, i.Due);
            return Seal("30" + (ok ? "1YUN" : "0NUN") + now + "AO" + ao + "|AA" + patron + "|AB" + id + "|AJ" + i?.Title +
                "|AH" + (ok ? Due(i) : "") + "|" + "AF" + (ok ? "Item renewed|" : "Item is not checked out to this patron|"), seq);
        }
    }
}
