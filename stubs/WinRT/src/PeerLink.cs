// Stand-in for the radio between the PC's Bluetooth LE stack and a phone in range: the phone stand-in
// connects to a loopback socket of the stack, sends its advertisements, declares itself with its GATT
// characteristics and notifies values; what the PC writes, which values it subscribes to and whether
// the link is up go back to the phone.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace WinRT
{
    /// <summary>
    /// One phone's link to the stack. Each frame is a 2-byte little-endian length (of type and
    /// body), a type byte (<see cref="FrameType"/>) and the body; addresses are 8 bytes and UUIDs
    /// 16 bytes as Guid.ToByteArray gives them.
    /// </summary>
    internal class PeerLink
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private RemoteDevice device;

        private PeerLink(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        internal enum FrameType : byte
        {
            /// <summary>Phone to PC: address, RSSI (2 bytes), advertisement type (1), advertising data.</summary>
            Advertisement = 1,

            /// <summary>Phone to PC: address, count (1), per characteristic its service UUID, UUID and properties (1), then the name in UTF-8.</summary>
            Device = 2,

            /// <summary>PC to phone: characteristic UUID, value.</summary>
            Write = 3,

            /// <summary>Phone to PC: characteristic UUID, value.</summary>
            Notify = 4,

            /// <summary>Both ways, one byte: from the PC the link went up (1) or down (0); from the phone it is in reach (1) or gone (0).</summary>
            Connection = 5,

            /// <summary>PC to phone: characteristic UUID, client configuration value (1).</summary>
            Subscription = 6
        }

        /// <summary>
        /// Accepts phones on 127.0.0.1 at the port (0: any free port) and returns the port.
        /// </summary>
        internal static int Listen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var link = new PeerLink(listener.AcceptTcpClient());
                    new Thread(link.ReadLoop) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Handles the phone's frames in order on this link's thread; when the phone closes the
        /// socket it is out of reach.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                byte[] frame;
                while ((frame = ReadFrame()) != null)
                {
                    Handle((FrameType)frame[0], frame.Skip(1).ToArray());
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The phone went away.
            }

            client.Close();
            if (device != null)
            {
                device.IsConnectable = false;
                device.ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            }
        }

        private void Handle(FrameType type, byte[] body)
        {
            switch (type)
            {
                case FrameType.Advertisement:
                    BluetoothLEStack.ReceiveAdvertisement(BitConverter.ToUInt64(body, 0), BitConverter.ToInt16(body, 8), (BluetoothLEAdvertisementType)body[10], body.Skip(11).ToArray());
                    break;
                case FrameType.Device:
                    var declared = new RemoteDevice(BitConverter.ToUInt64(body, 0), Encoding.UTF8.GetString(body, 9 + body[8] * 33, body.Length - 9 - body[8] * 33));
                    for (int i = 0; i < body[8]; i++)
                    {
                        int offset = 9 + i * 33;
                        declared.AddCharacteristic(new Guid(body.Skip(offset).Take(16).ToArray()), new Guid(body.Skip(offset + 16).Take(16).ToArray()), (GattCharacteristicProperties)body[offset + 32]);
                    }

                    declared.Write = (uuid, value) => Send(FrameType.Write, uuid.ToByteArray().Concat(value).ToArray());
                    declared.ConnectionStatusChanged += () => Send(FrameType.Connection, new[] { (byte)declared.ConnectionStatus });
                    declared.SubscriptionChanged += (uuid, value) => Send(FrameType.Subscription, uuid.ToByteArray().Concat(new[] { (byte)value }).ToArray());
                    device = declared;
                    BluetoothLEStack.AddDevice(declared);
                    break;
                case FrameType.Notify:
                    device?.Notify(new Guid(body.Take(16).ToArray()), body.Skip(16).ToArray());
                    break;
                case FrameType.Connection when device != null:
                    device.IsConnectable = body[0] == 1;
                    if (!device.IsConnectable)
                    {
                        device.ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                    }

                    break;
            }
        }

        /// <summary>
        /// Null at the end of the stream.
        /// </summary>
        private byte[] ReadFrame()
        {
            byte[] length = ReadExactly(2);
            return length == null ? null : ReadExactly(BitConverter.ToUInt16(length, 0));
        }

        private byte[] ReadExactly(int count)
        {
            var bytes = new byte[count];
            for (int read = 0, got; read < count; read += got)
            {
                if ((got = stream.Read(bytes, read, count - read)) == 0)
                {
                    return null;
                }
            }

            return bytes;
        }

        /// <summary>
        /// Returns whether the frame left; false once the phone has gone.
        /// </summary>
        private bool Send(FrameType type, byte[] body)
        {
            byte[] frame = BitConverter.GetBytes((ushort)(body.Length + 1)).Concat(new[] { (byte)type }).Concat(body).ToArray();
            try
            {
                lock (stream)
                {
                    stream.Write(frame, 0, frame.Length);
                }

                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
