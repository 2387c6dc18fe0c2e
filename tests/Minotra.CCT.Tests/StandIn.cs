using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Minotra.CCT.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Minotra.CCT.Tests
{
    /// <summary>Hosts the CCT server stand-in in the test run, on a port of its own.</summary>
    public sealed class StandIn : IDisposable
    {
        private static int _nextPort = 31000 + (System.Diagnostics.Process.GetCurrentProcess().Id % 500) * 8;

        static StandIn()
        {
            // On Mono a toolkit's channel close waits its whole close timeout on a pool thread
            // (see the README's platform notes); many toolkits in one run need more pool threads.
            ThreadPool.SetMinThreads(100, 100);
        }

        public StandIn(string host = "localhost", string state = "Active", int port = 0, string data = null)
        {
            Host = host;
            Port = port != 0 ? port : Interlocked.Increment(ref _nextPort);
            Model = SwitchModel.Load(data ?? DataFile);
            Server = new CCTServer(host, Port, state, Model);
            Server.Start();
        }

        public static string DataFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "switch.xml"); }
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
        public SwitchModel Model { get; private set; }
        public CCTServer Server { get; private set; }

        /// <summary>A toolkit set up for this stand-in, as an application sets one up.</summary>
        public Toolkit NewToolkit()
        {
            Toolkit toolkit = new Toolkit();
            toolkit.Server = Host;
            toolkit.Port = Port;
            return toolkit;
        }

        /// <summary>Connects and reads the addresses, which acquires the session's resources.</summary>
        public static ISession ConnectAndAcquire(Toolkit toolkit)
        {
            ISession session = toolkit.Connect();
            Assert.NotEmpty(session.Addresses);
            return session;
        }

        public void Dispose()
        {
            Server.Stop();
        }

        /// <summary>Waits until the condition holds (events arrive on the toolkit's own thread).</summary>
        public static void WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for a condition.");
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>Collects the events a handler receives, for a test to wait on.</summary>
    public sealed class Received<T>
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();

        public void Add(T item)
        {
            _items.Add(item);
        }

        public T Next(Func<T, bool> match = null, int milliseconds = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            T item;
            while (_items.TryTake(out item, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (match == null || match(item))
                    return item;
            }
            throw new TimeoutException("No matching " + typeof(T).Name + " arrived.");
        }
    }
}
