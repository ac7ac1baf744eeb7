// Stand-in for the phone's Bluetooth LE radio: advertising and the GATT server of the AMAP service,
// joined to the PC's stack stand-in (stubs/WinRT) over a loopback socket.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AMAP;
using AmaUtils;
using AmaUtils.BLE;

namespace Phone
{
    /// <summary>
    /// The phone's side of Bluetooth LE, through the loopback socket of the PC's stack stand-in
    /// (WinRT's PeerLink, whose frames it speaks): it declares its AMAP GATT service, advertises
    /// once a second as a phone does, and carries AMAP packets both ways (the PC writes to the send
    /// characteristic, the phone indicates on the receive characteristic). Its device id and
    /// address follow from its UPN.
    /// </summary>
    public class BleLink : IAmapTransport, IDisposable
    {
        private static readonly Guid SendGuid = new Guid("c1ec8e88-7a10-405a-a429-c195b15650f5");
        private static readonly Guid ReceiveGuid = new Guid("c1ec8e77-7a10-405a-a429-c195b15650f5");

        private readonly int port;
        private readonly Timer advertising;
        private readonly byte[] overflowArea = new byte[16];
        private Mode mode = Mode.Offering;
        private TcpClient client;
        private NetworkStream stream;
        private bool closed;

        public BleLink(string upn, int port)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(upn));
            DeviceId = hash.Take(6).ToArray().ToHex().ToLowerInvariant();
            // A random static address: the two top bits set.
            Address = BitConverter.ToUInt64(hash, 6) & 0xFFFFFFFFFFFF | 0xC00000000000;
            overflowArea[hash[12] % 128 / 8] = (byte)(0x80 >> hash[12] % 8);
            this.port = port;
            client = new TcpClient("127.0.0.1", port);
            stream = client.GetStream();
            advertising = new Timer(state => Advertise());
        }

        /// <summary>
        /// The frame types of the stack stand-in's socket (WinRT's PeerLink.FrameType).
        /// </summary>
        private enum Frame : byte
        {
            Advertisement = 1,
            Device = 2,
            Write = 3,
            Notify = 4,
            Connection = 5,
            Subscription = 6
        }

        /// <summary>
        /// What the phone advertises: scan advertisements while it offers the service, pairing
        /// advertisements for this PC until the PC subscribes to its values, then keep-alive
        /// advertisements (or, as an iPhone app in the background, Apple's overflow area); nothing
        /// while away.
        /// </summary>
        private enum Mode
        {
            Offering,
            Pairing,
            Connected,
            Away
        }

        public AmapDelegates.RawDataDelegate DataDelegate { get; set; }

        public string DeviceId { get; }

        public ulong Address { get; }

        public short Rssi { get; set; } = -55;

        public bool Background { get; set; }

        /// <summary>
        /// Declares the device and starts advertising.
        /// </summary>
        public void Start()
        {
            Declare();
            advertising.Change(0, 1000);
            Console.WriteLine($"phone {DeviceId} at {Address:x12} advertises scan advertisements");
        }

        /// <summary>
        /// One AMAP packet, indicated on the receive characteristic.
        /// </summary>
        public Task SendAsync(byte[] rawData)
        {
            Send(Frame.Notify, ReceiveGuid.ToByteArray().Concat(rawData).ToArray());
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs a command of the radio side (pair, away, back, background, rssi &lt;dBm&gt;);
        /// false when the line is none of them.
        /// </summary>
        public bool Run(string line)
        {
            string[] words = line.Trim().Split(' ');
            switch (words[0])
            {
                case "pair":
                case "back":
                    if (words[0] == "back" && closed)
                    {
                        // The PC's stack was restarted meanwhile.
                        client = new TcpClient("127.0.0.1", port);
                        stream = client.GetStream();
                        Declare();
                    }
                    else if (words[0] == "back")
                    {
                        Send(Frame.Connection, new byte[] { 1 });
                    }

                    mode = Mode.Pairing;
                    Console.WriteLine("phone advertises pairing advertisements for " + SystemConfiguration.GetInstance().SystemUuid);
                    return true;
                case "away":
                    mode = Mode.Away;
                    Send(Frame.Connection, new byte[] { 0 });
                    Console.WriteLine("phone is out of reach");
                    return true;
                case "background":
                    Background = !Background;
                    Console.WriteLine("phone app in the background: " + Background);
                    return true;
                case "rssi" when words.Length == 2:
                    Rssi = short.Parse(words[1]);
                    return true;
                default:
                    return false;
            }
        }

        public void Dispose()
        {
            advertising.Dispose();
            client.Close();
        }

        /// <summary>
        /// Declares the device with its two characteristics to the stack and starts reading.
        /// </summary>
        private void Declare()
        {
            // The PC writes to the send characteristic (with or without response) and listens on the
            // receive characteristic (notify or indicate).
            byte[] characteristics = new[] { (SendGuid, (byte)(4 | 8)), (ReceiveGuid, (byte)(16 | 32)) }
                .SelectMany(c => GuidService.GetInstance().ServiceGuid().ToByteArray().Concat(c.Item1.ToByteArray()).Concat(new[] { c.Item2 })).ToArray();
            Send(Frame.Device, BitConverter.GetBytes(Address).Concat(new byte[] { 2 }).Concat(characteristics).Concat(Encoding.UTF8.GetBytes("Phone " + DeviceId)).ToArray());
            closed = false;
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        private void Advertise()
        {
            switch (mode)
            {
                case Mode.Offering:
                    AdvertiseUuid(GuidService.GetInstance().ScanGuidAsString());
                    break;
                case Mode.Pairing:
                    AdvertiseUuid(SystemConfiguration.GetInstance().SystemUuid.ToString().Substring(0, 24));
                    break;
                case Mode.Connected when Background:
                    // Flags, then Apple's manufacturer data holding the overflow area.
                    Advertise("02011A14FF4C0001".ToByteArray().Concat(overflowArea).ToArray());
                    break;
                case Mode.Connected:
                    AdvertiseUuid(GuidService.GetInstance().KeepAliveGuidAsString());
                    break;
            }
        }

        /// <summary>
        /// Flags, then the complete list of one 128-bit service UUID (prefix and device id), least
        /// significant byte first.
        /// </summary>
        private void AdvertiseUuid(string prefix)
        {
            Advertise("0201061107".ToByteArray().Concat(new Guid(prefix + DeviceId).ToString("N").ToByteArray().Reverse()).ToArray());
        }

        private void Advertise(byte[] advertisingData)
        {
            // A connectable undirected advertisement.
            Send(Frame.Advertisement, BitConverter.GetBytes(Address).Concat(BitConverter.GetBytes(Rssi)).Concat(new byte[] { 0 }).Concat(advertisingData).ToArray());
        }

        private void ReadLoop()
        {
            try
            {
                byte[] length = new byte[2];
                byte[] frame;
                while (ReadExactly(length) && ReadExactly(frame = new byte[BitConverter.ToUInt16(length, 0)]))
                {
                    Handle((Frame)frame[0], frame.Skip(1).ToArray());
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The link was closed.
            }

            closed = true;
            Console.WriteLine("connection closed");
        }

        private void Handle(Frame type, byte[] body)
        {
            switch (type)
            {
                case Frame.Write when new Guid(body.Take(16).ToArray()) == SendGuid:
                    DataDelegate?.Invoke(body.Skip(16).ToArray());
                    break;
                case Frame.Connection:
                    Console.WriteLine("phone link " + (body[0] == 1 ? "up" : "down"));
                    if (body[0] == 0 && mode == Mode.Connected)
                    {
                        // Lost while in reach: the phone asks the PC to connect again.
                        mode = Mode.Pairing;
                    }

                    break;
                case Frame.Subscription:
                    Console.WriteLine($"phone: PC sets the client configuration of {new Guid(body.Take(16).ToArray())} to {body[16]}");
                    // The PC listens to the phone it asked to pair with.
                    if (body[16] != 0 && mode == Mode.Pairing)
                    {
                        mode = Mode.Connected;
                    }

                    break;
            }
        }

        private bool ReadExactly(byte[] bytes)
        {
            for (int read = 0, got; read < bytes.Length; read += got)
            {
                if ((got = stream.Read(bytes, read, bytes.Length - read)) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        private void Send(Frame type, byte[] body)
        {
            byte[] frame = BitConverter.GetBytes((ushort)(body.Length + 1)).Concat(new[] { (byte)type }).Concat(body).ToArray();
            try
            {
                lock (stream)
                {
                    stream.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The PC's stack has gone; the read loop says so.
            }
        }
    }
}
