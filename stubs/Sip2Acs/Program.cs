// A stand-in for a library system's SIP2 server, used because no SIP2 server can be had here.
// Usage: dotnet run --project stubs/Sip2Acs -- <port> <datafile>
using System;
using System.Threading;

namespace Sip2Acs
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: Sip2Acs <port> <datafile>");
                return 2;
            }
            var server = new AcsServer(args[1]);
            server.Start(port);
            Console.WriteLine("SIP2 stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
