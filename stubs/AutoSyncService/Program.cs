// Stand-in for the AutoSync web service, which can't be had here: run it as
// `dotnet run --project stubs/AutoSyncService -- <port> [largest queue a device may have]`.
using System;
using System.Threading;

namespace AutoSyncService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            int maxQueue = args.Length > 1 ? int.Parse(args[1]) : AutoSyncServer.DefaultMaxQueue;
            new AutoSyncServer(port, maxQueue).Start();
            Console.WriteLine("AutoSync stand-in service listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
