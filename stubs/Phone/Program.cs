// Stand-in for the smartphone (a device): it pairs with the service, answers its AMAP requests with
// its own keys and a self-signed certificate for the UPN given on its command line, and starts the
// phone's own actions from commands typed on stdin. It speaks AMAP through 002's AmapClient and
// message classes, exactly as the service does.
using System;
using AMAP.Security;

namespace Phone
{
    public static class Program
    {
        /// <summary>
        /// phone tcp &lt;upn&gt; [port]: connects to the TCP transport on 127.0.0.1 (port 8888).
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "tcp")
            {
                Console.WriteLine("usage: Phone.exe tcp <upn> [port]");
                return;
            }

            // The phone keeps its own key apart from the service's.
            KeyStore.IxnolioRegistrySubKey = @"SOFTWARE\Phone stand-in";
            using (var link = new TcpLink(args.Length > 2 ? int.Parse(args[2]) : 8888))
            {
                var phone = new Phone(args[1], link);
                link.Start();
                Console.WriteLine("commands: login | password <user> <password> | lock | walk | state | nokey | disconnect | quit");
                string line;
                while ((line = Console.ReadLine()) != null && phone.RunAsync(line).Result)
                {
                }
            }
        }
    }
}
