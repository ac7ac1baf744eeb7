// Stand-in for the AMA/GARTARO server and its SCEP CA: see Server.cs.
using System;
using System.Threading;

namespace AmaServer
{
    /// <summary>
    /// Usage: AmaServer.exe PORT. Serves on http://127.0.0.1:PORT until the process ends.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("AmaServer stand-in listening on " + server.BaseUri);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
