/*
 * Tests the dongle transport from its wire format up to its connection objects. Commands are
 * checked against hex packets, events and responses are parsed from class code, method code and
 * payload, and ComDataListener is fed split, junk-prefixed chunks. Advertisements are recognised
 * from scan responses, and the EventDispatcher singleton is checked for routing. HciConnection and
 * HciBleService run against ScriptedDongle, which is put into ComDataService's static port field
 * by reflection. The dispatcher and that field are shared state, so tests remove their handlers
 * and put back a null port in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AmaUtils;
using AmaUtils.BLE;
using IXNOLIO.AMA.DongleTransport.Advertisements;
using IXNOLIO.AMA.DongleTransport.ComPort;
using IXNOLIO.AMA.DongleTransport.Connection;
using IXNOLIO.AMA.DongleTransport.GATT;
using IXNOLIO.AMA.DongleTransport.HCI;
using IXNOLIO.AMA.DongleTransport.HCI.Command;
using IXNOLIO.AMA.DongleTransport.HCI.Event;
using IXNOLIO.AMA.DongleTransport.HCI.Response;
using IXNOLIO.AMA.Transport.Advertisements;
using Xunit;

namespace Tests.Ble
{
    public class DongleTransportTests
    {
        /// <summary>
        /// Used unchanged as the address bytes in ConnectDirect's packet and in the ConnectionEvent
        /// frames, whose description shows it again.
        /// </summary>
        private const string Address = "5F4E3D2C1B0A";

        /// <summary>
        /// In each expected packet the first four bytes are 00, the payload length, the class code
        /// and the method code. For ConnectDirect, 0x0F = 15 = 6 address bytes + 1 + four 2-byte
        /// values. Multi-byte values are little-endian (9 is "0900", attribute 0x0010 is "1000"),
        /// and ReadByType's UUID appears byte-reversed after its length byte 0x10.
        /// </summary>
        public static IEnumerable<object[]> Commands => new[]
        {
            new object[] { new ConnectDirect { BluetoothAddress = Address.ToByteArray(), MinConnectionInterval = 9, MaxConnectionInterval = 12 }, "000F0603" + Address + "01" + "0900" + "0C00" + "800C" + "0000" },
            new object[] { new SetScanParameters { Active = true }, "00050607" + "4B00" + "3200" + "01" },
            new object[] { new Discover(), "0001060201" },
            new object[] { new EndProcedure(), "00000604" },
            new object[] { new Disconnect { ConnectionHandle = 0x0102 }, "0001030002" },
            new object[] { new WriteAttribute { ConnectionHandle = 1, AttributeHandle = 0x0010, Valuebytes = new byte[] { 2, 0 } }, "00060405" + "01" + "1000" + "02" + "0200" },
            new object[] { new WriteCommand { ConnectionHandle = 1, AttributeHandle = 0x0011, Valuebytes = new byte[] { 0xAA, 0xBB, 0xCC } }, "00070406" + "01" + "1100" + "03" + "AABBCC" },
            new object[] { new ReadByType { ConnectionHandle = 1, UUID = "C1EC8E777A10405AA429C195B15650F5" }, "00160402" + "01" + "0100" + "FFFF" + "10" + "F55056B195C129A45A40107A778EECC1" },
        };

        [Theory]
        [MemberData(nameof(Commands))]
        public void CommandsEncodeAsTheDongleExpects(IHciCommand command, string expected)
        {
            Assert.Equal(expected, command.GetEncodedPacket().ToHex());
        }

        /// <summary>
        /// Payload values are little-endian: "2800" is interval 40, "6400" timeout 100, and "1308"
        /// reason 0x0813. The byte after the attribute handle selects the type (01 Notify, 03
        /// ReadByType), then come length and data. Status 0x0401 is not successful. A class and
        /// method with no event type give null, and SystemBootEvent is described by its type name.
        /// </summary>
        [Theory]
        [InlineData(3, 0, "0105" + Address + "01" + "2800" + "6400" + "0000" + "00", "ConnectionEvent 1 " + Address + " interval 40 timeout 100")]
        [InlineData(3, 4, "011308", "DisconnectedEvent 1 reason 0813")]
        [InlineData(4, 5, "01" + "1000" + "01" + "03" + "AABBCC", "AttributeValue 1 0010 Notify 3 AABBCC")]
        [InlineData(4, 5, "01" + "1000" + "03" + "02" + "00AA", "AttributeValue 1 0010 ReadByType 2 00AA")]
        [InlineData(4, 1, "01" + "0104", "ProcedureCompleted 1 0401 False")]
        [InlineData(4, 4, "01" + "1100" + "10" + "F55056B195C129A45A40107A778EECC1", "InformationFound 1 0011 F55056B195C129A45A40107A778EECC1")]
        [InlineData(0, 0, "", "SystemBootEvent")]
        [InlineData(5, 0, "00", "none")]
        public void EventCreatorReadsEventFrames(ushort classCode, ushort methodCode, string payload, string expected)
        {
            Assert.Equal(expected, Describe(EventCreator.CreateEvent(classCode, methodCode, payload.ToByteArray())));
        }

        /// <summary>
        /// Response payloads start with the connection handle, then a little-endian result: 01 then
        /// 02 01 reads as handle 1, result 0x0102. Class 4, method 5 has no response type here, so
        /// null comes back.
        /// </summary>
        [Theory]
        [InlineData(3, 0, "010201", "ConnectionResponse 1 0102")]
        [InlineData(4, 6, "020000", "WriteAttributeResponse 2 0000")]
        [InlineData(4, 5, "010000", "none")]
        public void ResponseCreatorReadsResponseFrames(ushort classCode, ushort methodCode, string payload, string expected)
        {
            var response = ResponseCreator.CreateResponse(classCode, methodCode, payload.ToByteArray());
            string described = response is ConnectionResponse connection ? $"ConnectionResponse {connection.ConnectionHandle} {connection.Result:X4}"
                : response is WriteAttributeResponse write ? $"WriteAttributeResponse {write.ConnectionHandle} {write.Result:X4}" : "none";
            Assert.Equal(expected, described);
        }

        [Fact]
        public async Task ListenerJoinsFramesSplitAcrossChunksAndSkipsJunk()
        {
            // Only events are collected; the response in the first chunk must be consumed without
            // showing up here.
            var listener = new ComDataListener(new ComInterface());
            var events = new List<IHciEvent>();
            listener.HciEventReceived += (sender, args) => events.Add(args.HciEvent);

            // Junk, a complete response, then an event whose payload ends in the second chunk; a
            // listener for another port starts in between.
            var feeding = Task.Run(() =>
            {
                // After the junk byte 55 come a response whose header starts with 00 and an event
                // whose header starts with 80; the event announces three payload bytes but carries
                // only 01, and the other two arrive in the next chunk.
                listener.RxDataReceived(("55" + "00030300010000" + "8003040101").ToByteArray());
                new ComDataListener(new ComInterface());
                listener.RxDataReceived("0000".ToByteArray());
            });

            // The feeding must finish within five seconds; a listener that blocked on the
            // half-received frame would fail the test here.
            Assert.Same(feeding, await Task.WhenAny(feeding, Task.Delay(5000)));
            Assert.Equal(new[] { "ProcedureCompleted 1 0000 True" }, events.Select(Describe));
        }

        /// <summary>
        /// Each kind is built by ScanResponse below. The expected text gives the kind, then
        /// DeviceId or OverflowData, RSSI and the address in hex. The address 0x0A1B2C3D4E5F prints
        /// without its leading zero, and the device id is the UUID's last twelve hex digits.
        /// </summary>
        [Theory]
        [InlineData("scan", "scan A1B2C3D4E5F6 -60 A1B2C3D4E5F")]
        [InlineData("keepalive", "keepalive A1B2C3D4E5F6 -60 A1B2C3D4E5F")]
        [InlineData("pairing", "pairing A1B2C3D4E5F6 -60 A1B2C3D4E5F")]
        [InlineData("ios", "ios FF4C00010000000000000000000000000000C0DE -60 A1B2C3D4E5F")]
        [InlineData("other", "none")]
        public void ScanResponsesAreRecognised(string kind, string expected)
        {
            var scanResponse = (ScanResponseEvent)EventCreator.CreateEvent(6, 0, ScanResponse(kind));

            // For "other" the UUID matches none of the known prefixes, so FromScanResponse returns
            // null and Describe gives "none".
            Assert.Equal(expected, Describe(AmaAdvertisement.FromScanResponse(scanResponse)));
        }

        [Fact]
        public void DispatcherRoutesEachEventTypeToItsEvent()
        {
            // The dispatcher is a process-wide singleton, so the handlers are removed in finally
            // to keep them from seeing other tests' events.
            var dispatcher = EventDispatcher.GetInstance();
            var seen = new ConcurrentQueue<string>();
            EventDelegates.BleAdvertisementDelegate onAdvertisement = adv => { seen.Enqueue("advertisement " + adv.DeviceId); return Task.CompletedTask; };
            EventDelegates.ConnectionDelegate onConnection = e => seen.Enqueue("connection");
            EventDelegates.DisconnectionDelegate onDisconnect = e => seen.Enqueue("disconnect");
            EventDelegates.NotificationDelegate onData = e => seen.Enqueue("data " + e.Payload.ToHex());
            EventDelegates.AttributeValueDelegate onAttribute = e => seen.Enqueue("attribute " + e.Payload.ToHex());
            EventDelegates.ProcedureCompletedDelegate onCompleted = e => seen.Enqueue("completed");
            dispatcher.AdvertisementReceived += onAdvertisement;
            dispatcher.ConnectionEventReceived += onConnection;
            dispatcher.DisconnectReceived += onDisconnect;
            dispatcher.DataReceived += onData;
            dispatcher.AttributeValueReceived += onAttribute;
            dispatcher.ProcedureCompletedReceived += onCompleted;
            try
            {
                // Seven events give six entries: the "other" scan response raises no
                // advertisement. Attribute type 02 goes to DataReceived and type 03 to
                // AttributeValueReceived.
                foreach (var (classCode, methodCode, payload) in new (ushort, ushort, byte[])[]
                {
                    (6, 0, ScanResponse("other")),
                    (6, 0, ScanResponse("scan")),
                    (3, 4, "011308".ToByteArray()),
                    (3, 0, ("0105" + Address + "01" + "2800" + "6400" + "0000" + "00").ToByteArray()),
                    (4, 5, ("01100002" + "02" + "A1A2").ToByteArray()),
                    (4, 5, ("011000" + "03" + "02" + "1200").ToByteArray()),
                    (4, 1, "010000".ToByteArray()),
                })
                {
                    dispatcher.OnHciEventReceived(this, new HciEventArgs { HciEvent = EventCreator.CreateEvent(classCode, methodCode, payload) });
                }

                // Handlers may run after OnHciEventReceived returns, so the test polls for at most
                // 50 × 100 ms = 5 s for six entries before comparing.
                for (int i = 0; i < 50 && seen.Count < 6; i++)
                {
                    Thread.Sleep(100);
                }

                // Order is checked too: the entries must come in the order the events were fed.
                Assert.Equal(new[] { "advertisement A1B2C3D4E5F6", "disconnect", "connection", "data A1A2", "attribute 1200", "completed" }, seen);
            }
            finally
            {
                dispatcher.AdvertisementReceived -= onAdvertisement;
                dispatcher.ConnectionEventReceived -= onConnection;
                dispatcher.DisconnectReceived -= onDisconnect;
                dispatcher.DataReceived -= onData;
                dispatcher.AttributeValueReceived -= onAttribute;
                dispatcher.ProcedureCompletedReceived -= onCompleted;
            }
        }

        [Fact]
        public async Task ConnectionWithoutPortDisposesAndConnectsAgain()
        {
            // No port was started, so the disconnect command cannot be sent.
            var connection = new HciConnection();
            connection.Dispose();

            // Connecting a disposed connection that never had a port must still complete within
            // five seconds rather than hang.
            var connecting = connection.ConnectAsync();
            Assert.Same(connecting, await Task.WhenAny(connecting, Task.Delay(5000)));

            // Disposed, it no longer takes connection events; handlers run in the order they were added.
            var seen = new TaskCompletionSource<bool>();
            EventDelegates.ConnectionDelegate onConnection = e => seen.TrySetResult(true);
            EventDispatcher.GetInstance().ConnectionEventReceived += onConnection;
            // Class 3, method 0 with the same payload as in EventCreatorReadsEventFrames, a
            // ConnectionEvent for handle 1. Waiting for this test's own handler, added after the
            // connection's, means the connection has had its chance to react.
            EventDispatcher.GetInstance().OnHciEventReceived(this, Event("0300" + "0105" + Address + "01" + "2800" + "6400" + "0000" + "00"));
            await seen.Task.TimeoutAfter(5000);
            EventDispatcher.GetInstance().ConnectionEventReceived -= onConnection;
            Assert.False(connection.ConnectionTaskCompletionSource.Task.IsCompleted);
        }

        [Fact]
        public async Task FailedHandleLookupDoesNotReuseTheHandleFoundBefore()
        {
            // The receive characteristic is found at 0x0011, the send characteristic is not found.
            var dongle = new ScriptedDongle(new[] { "0405" + "01" + "1100" + "03" + "03" + "0A1200", "0401" + "01" + "0000" }, new[] { "0401" + "01" + "0A04" });
            UseDongle(dongle);
            try
            {
                var service = new HciBleService(1);
                // The send lookup fails; WriteData is then called on what it returned, and must
                // not reach the dongle.
                await service.GetReceiveCharacteristicAsync();
                (await service.GetSendCharacteristicAsync()).WriteData(new byte[] { 0xAA });
            }
            finally
            {
                UseDongle(null);
            }

            // The two lookups and nothing written to the receive characteristic's handle.
            Assert.Equal(new[] { "00160402", "00160402" }, dongle.Sent.Select(packet => packet.Substring(0, 8)));
        }

        [Fact]
        public async Task UpdatedConnectionDeliversEachIndicationOnce()
        {
            // Each lookup finds the receive characteristic at 0x0011, each descriptor write succeeds.
            string[] found = { "0405" + "00" + "1100" + "03" + "03" + "0A1200", "0401" + "00" + "0000" }, written = { "0401" + "00" + "0000" };
            var connection = new HciConnection();
            var received = new ConcurrentQueue<string>();
            connection.DataDelegate = data => received.Enqueue(data.ToHex());
            var update = new HciConnection();
            UseDongle(new ScriptedDongle(found, written, found, written));
            try
            {
                // Updating twice with the same object must leave one data handler on the
                // connection; a second one would deliver A1A2 twice.
                await connection.UpdateBleObjects(update);
                await connection.UpdateBleObjects(update);
            }
            finally
            {
                UseDongle(null);
            }

            // Attribute type 02 on handle 0x0011 is the indication that reaches the connection's
            // DataDelegate.
            EventDispatcher.GetInstance().OnHciEventReceived(this, Event("0405" + "00" + "1100" + "02" + "02" + "A1A2"));
            EventDispatcher.GetInstance().OnHciEventReceived(this, Event("0405" + "00" + "1100" + "02" + "02" + "B1B2"));
            for (int i = 0; i < 50 && !received.Contains("B1B2"); i++)
            {
                await Task.Delay(100);
            }

            // With duplicate delivery the first two entries would be A1A2 and A1A2, so this checks
            // both order and count.
            Assert.Equal(new[] { "A1A2", "B1B2" }, received.Take(2));
        }

        /// <summary>
        /// The dongle these tests talk to: it records each packet sent to it and answers the n-th
        /// with the n-th list of event frames (class, method, payload), through the dispatcher.
        /// </summary>
        private class ScriptedDongle : ComInterface
        {
            private readonly Queue<string[]> answers;

            public ScriptedDongle(params string[][] answers)
            {
                this.answers = new Queue<string[]>(answers);
            }

            public List<string> Sent { get; } = new List<string>();

            /// <summary>
            /// Each sent packet is recorded as hex and answered at once through the dispatcher with
            /// the next queued list of frames, before Send returns; once the queue is empty,
            /// packets get no answer.
            /// </summary>
            public override bool Send(byte[] data)
            {
                Sent.Add(data.ToHex());
                foreach (var frame in answers.Count > 0 ? answers.Dequeue() : new string[0])
                {
                    EventDispatcher.GetInstance().OnHciEventReceived(this, Event(frame));
                }

                return true;
            }
        }

        /// <summary>
        /// The first two bytes are the class and method codes, the rest is the payload: "0405…" is
        /// class 4, method 5.
        /// </summary>
        private static HciEventArgs Event(string frame)
        {
            var bytes = frame.ToByteArray();
            return new HciEventArgs { HciEvent = EventCreator.CreateEvent(bytes[0], bytes[1], bytes.Skip(2).ToArray()) };
        }

        /// <summary>
        /// Puts a port in place of the one ComDataService opens; null puts back the state of a port
        /// never started.
        /// </summary>
        private static void UseDongle(ComInterface port)
        {
            // portInterface is a private static field, so the change affects every user of
            // ComDataService until UseDongle(null) puts it back.
            typeof(ComDataService).GetField("portInterface", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, port);
        }

        /// <summary>
        /// A scan response as the dongle reports it: RSSI -60, packet type, address, address type,
        /// bond, then the advertising data with its length.
        /// </summary>
        private static byte[] ScanResponse(string kind)
        {
            // The first 24 characters of a Guid string end with the fourth hyphen, so appending
            // twelve hex digits forms a full Guid; the "other" prefix below has the same shape.
            string systemUuid = SystemConfiguration.GetInstance().SystemUuid.ToString().Substring(0, 24);
            // The iOS data is a flags structure followed by 20 bytes of manufacturer-specific data
            // (type FF). The other kinds carry flags and a 17-byte complete list of 128-bit
            // service UUIDs (type 07), with the UUID written least significant byte first.
            string advertisingData = kind == "ios"
                ? "02011A" + "14FF4C0001" + "0000000000000000000000000000C0DE"
                : "020106" + "1107" + Reversed(new Guid((kind == "scan" ? GuidService.GetInstance().ScanGuidAsString()
                    : kind == "keepalive" ? GuidService.GetInstance().KeepAliveGuidAsString()
                    : kind == "pairing" ? systemUuid : "12345678-9abc-def0-1234-") + "a1b2c3d4e5f6").ToString("N"));
            // C4 is -60 as a signed byte. The address goes least significant byte first, and the
            // length byte counts bytes, which is half the hex characters.
            return ("C4" + "00" + Reversed("0A1B2C3D4E5F") + "01" + "FF" + (advertisingData.Length / 2).ToString("X2") + advertisingData).ToByteArray();
        }

        private static string Reversed(string hex)
        {
            // Reverses byte order, not characters: "0A1B2C3D4E5F" becomes "5F4E3D2C1B0A", the
            // Address constant.
            return hex.ToByteArray().Reverse().ToArray().ToHex();
        }

        private static string Describe(IAmaAdvertisement advertisement)
        {
            // The cast keeps null as null, so a missed advertisement is described as "none".
            var adv = (AmaAdvertisement)advertisement;
            if (adv == null)
            {
                return "none";
            }

            // The checks run in this order, and the first match names the kind.
            string kind = adv.IsIosBackgroundAdvertisement() ? "ios" : adv.IsPairingAdvertisement() ? "pairing"
                : adv.IsKeepAliveAdvertisement() ? "keepalive" : adv.IsAmaScanAdvertisement() ? "scan" : "other";
            // iOS background advertisements have no DeviceId, so their OverflowData is shown
            // instead.
            return $"{kind} {adv.DeviceId ?? adv.OverflowData} {adv.Rssi} {adv.BluetoothAddress:X}";
        }

        /// <summary>
        /// Formats each event type with the fields the tests compare. Null gives "none", and any
        /// other type gives its class name, for example SystemBootEvent.
        /// </summary>
        private static string Describe(IHciEvent hciEvent)
        {
            switch (hciEvent)
            {
                case DisconnectedEvent e:
                    return $"DisconnectedEvent {e.ConnectionHandle} reason {e.Reason:X4}";
                case ConnectionEvent e:
                    return $"ConnectionEvent {e.ConnectionHandle} {e.BluetoothAddress} interval {e.ConnectionInterval} timeout {e.Timeout}";
                case AttributeValue e:
                    return $"AttributeValue {e.ConnectionHandle} {e.AttributeHandle:X4} {e.AttributeType} {e.PayloadLength} {e.Payload.ToHex()}";
                case ProcedureCompleted e:
                    return $"ProcedureCompleted {e.ConnectionHandle} {e.Status:X4} {e.Successful}";
                case InformationFound e:
                    return $"InformationFound {e.ConnectionHandle} {e.CharacteristicHandle:X4} {e.UUID}";
                case null:
                    return "none";
                default:
                    return hciEvent.GetType().Name;
            }
        }
    }
}
