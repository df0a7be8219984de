// Replacement for the IxdeDex loyalty API: starts ReplacementServer on 127.0.0.1 and serves until stopped.
// Usage: mono IxdeDexServer.exe PORT TOKEN_LIFETIME_SECONDS
using System;
using System.IO;
using System.Threading;

namespace IxdeDexServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            TimeSpan lifetime = TimeSpan.FromSeconds(int.Parse(args[1]));
            ReplacementServer server = new ReplacementServer(port, lifetime, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "members.json"));
            server.Start();
            Console.WriteLine("IxdeDex replacement listening on http://127.0.0.1:{0}/ (access tokens live {1} s)", port, lifetime.TotalSeconds);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
