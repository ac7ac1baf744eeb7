// Stand-in for the smartphone (a device): it pairs with the service, answers its AMAP requests with
// its own keys and a self-signed certificate for the UPN given on its command line, and starts the
// phone's own actions from commands typed on stdin. It speaks AMAP through 002's AmapClient and
// message classes, exactly as the service does.
using System;
using AMAP;
using AMAP.Security;

namespace Phone
{
    public static class Program
    {
        /// <summary>
        /// phone tcp &lt;upn&gt; [port]: connects to the TCP transport on 127.0.0.1 (port 8888).
        /// phone ble &lt;upn&gt; [port]: connects to the Bluetooth LE stack stand-in on 127.0.0.1
        /// (port 18490, the service's WINRT_PEER_PORT).
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "tcp" && args[0] != "ble"))
            {
                Console.WriteLine("usage: Phone.exe tcp|ble <upn> [port]");
                return;
            }

            // The phone keeps its own key apart from the service's.
            KeyStore.IxnolioRegistrySubKey = @"SOFTWARE\Phone stand-in";
            using (var tcp = args[0] == "tcp" ? new TcpLink(args.Length > 2 ? int.Parse(args[2]) : 8888) : null)
            using (var ble = args[0] == "ble" ? new BleLink(args[1], args.Length > 2 ? int.Parse(args[2]) : 18490) : null)
            {
                var phone = new Phone(args[1], (IAmapTransport)tcp ?? ble);
                tcp?.Start();
                ble?.Start();
                Console.WriteLine("commands: login | password <user> <password> | lock | walk | state | nokey | disconnect | quit"
                    + (ble == null ? string.Empty : " | pair | away | back | background | rssi <dBm>"));
                string line;
                while ((line = Console.ReadLine()) != null && (ble?.Run(line) == true || phone.RunAsync(line).Result))
                {
                }
            }
        }
    }
}
