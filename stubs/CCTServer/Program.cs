// Stand-in for the CCT server (see CCTServer.cs): hosts it from the command line.
using System;
using System.IO;
using System.Threading;

namespace Minotra.CCT.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string host = "localhost";
            int port = CCTServer.DefaultPort;
            string state = "Active";
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "switch.xml");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--host": host = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--state": state = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("usage: CCTServer.exe [--host HOST] [--port PORT] [--state Active|Standby] [--data switch.xml]");
                        return 2;
                }
            }

            CCTServer server = new CCTServer(host, port, state, SwitchModel.Load(data));
            server.Log = Console.Out;
            server.Start();
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            Console.WriteLine("CCT server stand-in listening on {0} ({1}); Ctrl+C stops it.", server.Uri, state);
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
