/*
 * Tests the target and heartbeat detectors by pushing made-up advertisements through
 * BluetoothLEStack.ReceiveAdvertisement and recording what their callbacks receive. Advertisement
 * builds each payload: a flags structure plus one 128-bit UUID made from a kind-specific prefix
 * and the device id, or a fixed overflow-area payload for "ios". The detector tests check
 * filtering by kind, signal strength and advertisement type, and check that a device is reported
 * once even after a restart or under concurrent delivery. The heartbeat tests first register the
 * known address through StartHeartbeat, then check which signals reach RssiChanged and that the
 * device is followed to a new address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AmaUtils;
using AmaUtils.BLE;
using IXNOLIO.AMA.NativeTransport;
using IXNOLIO.AMA.NativeTransport.Connection;
using Windows.Devices.Bluetooth.Advertisement;
using WinRT;
using Xunit;

namespace Tests.Ble
{
    public class NativeTransportTests
    {
        private const ulong Address = 0x0A1B2C3D4E5F;
        /// <summary>
        /// Differs from Address only in the lowest byte, and StartHeartbeat never adds it, so the
        /// device can only gain it by being recognised from its overflow data.
        /// </summary>
        private const ulong NewAddress = 0x0A1B2C3D4E60;
        /// <summary>
        /// Twelve hex digits, used as the last UUID group of every advertisement except
        /// "keepalive-other", so a detector that reports the device id returns exactly this value.
        /// </summary>
        private const string DeviceId = "a1b2c3d4e5f6";

        /// <summary>
        /// The rows place the signal threshold between -90, which is reported, and -91, which is
        /// not. They show that a scannable undirected advertisement still counts and a
        /// non-connectable one does not. They show that only "pairing" and "scan" reach a callback.
        /// </summary>
        [Theory]
        [InlineData("pairing", -60, BluetoothLEAdvertisementType.ConnectableUndirected, "pairing a1b2c3d4e5f6")]
        [InlineData("pairing", -90, BluetoothLEAdvertisementType.ScannableUndirected, "pairing a1b2c3d4e5f6")]
        [InlineData("pairing", -91, BluetoothLEAdvertisementType.ConnectableUndirected, "")]
        [InlineData("pairing", -60, BluetoothLEAdvertisementType.NonConnectableUndirected, "")]
        [InlineData("scan", -60, BluetoothLEAdvertisementType.ConnectableUndirected, "scan a1b2c3d4e5f6")]
        [InlineData("keepalive", -60, BluetoothLEAdvertisementType.ConnectableUndirected, "")]
        [InlineData("other", -60, BluetoothLEAdvertisementType.ConnectableUndirected, "")]
        public void TargetDetectorReportsPairingAndScanAdvertisementsStrongerThanTheThreshold(string kind, short rssi, BluetoothLEAdvertisementType type, string expected)
        {
            // Entries are joined with ", ", so no callback gives "" and a duplicate report would
            // show up as a second entry.
            var detected = new List<string>();
            var detector = new TargetDetector
            {
                PairingRequested = connection => { detected.Add("pairing " + connection.DeviceId); return Task.CompletedTask; },
                ServiceProviderDetected = connection => { detected.Add("scan " + connection.DeviceId); return Task.CompletedTask; }
            };
            detector.Start();
            detector.MakeVisible();
            try
            {
                // The assertion follows straight after, so the expected entry must be recorded
                // before ReceiveAdvertisement returns.
                BluetoothLEStack.ReceiveAdvertisement(Address, rssi, type, Advertisement(kind));

                Assert.Equal(expected, string.Join(", ", detected));
            }
            finally
            {
                // Stopped in finally so that a failed assertion does not leave this detector
                // reacting to advertisements that later tests inject.
                detector.Stop();
            }
        }

        [Fact]
        public void RestartedTargetDetectorHandlesEachAdvertisementOnce()
        {
            int requests = 0;
            var detector = new TargetDetector { PairingRequested = connection => { requests++; return Task.CompletedTask; } };
            detector.Start();
            // After Restart, one advertisement must still produce exactly one PairingRequested, so
            // the restart cannot leave the earlier watcher handling it as well.
            detector.Restart();
            try
            {
                BluetoothLEStack.ReceiveAdvertisement(Address, -60, BluetoothLEAdvertisementType.ConnectableUndirected, Advertisement("pairing"));

                Assert.Equal(1, requests);
            }
            finally
            {
                detector.Stop();
            }
        }

        [Fact]
        public void PairingAdvertisementsArrivingTogetherAreHandledOnce()
        {
            int requests = 0;
            var handled = new TaskCompletionSource<bool>();
            // The handler returns an unfinished task, so the first report is still in progress
            // while the other threads deliver. The lambda reads the variable handled, so each
            // round's new task is the one returned. Interlocked is used because the callback may
            // run on several threads.
            var detector = new TargetDetector { PairingRequested = connection => { Interlocked.Increment(ref requests); return handled.Task; } };
            detector.Start();
            try
            {
                // Fifty rounds give the race between the eight deliveries many chances to show up.
                for (int round = 0; round < 50; round++)
                {
                    // Watcher threads deliver the same device's advertisement at the same moment,
                    // while the first one is still being handled.
                    var together = new Barrier(8);
                    // The barrier releases all eight threads together so their deliveries overlap.
                    var threads = Enumerable.Range(0, 8).Select(i => new Thread(() =>
                    {
                        together.SignalAndWait();
                        BluetoothLEStack.ReceiveAdvertisement(Address, -60, BluetoothLEAdvertisementType.ConnectableUndirected, Advertisement("pairing"));
                    })).ToList();
                    threads.ForEach(thread => thread.Start());
                    threads.ForEach(thread => thread.Join());

                    Assert.Equal(1, requests);
                    // A plain reset is enough here because every thread has been joined.
                    requests = 0;
                    // Completing the task ends the in-flight handling, after which the same device
                    // must be accepted again, since every round expects exactly one request. The
                    // short sleep separates that completion from the next round.
                    handled.SetResult(true);
                    handled = new TaskCompletionSource<bool>();
                    Thread.Sleep(10);
                }
            }
            finally
            {
                // Completes whichever task is current so the detector is not left with an
                // unfinished handler when it stops.
                handled.SetResult(true);
                detector.Stop();
            }
        }

        /// <summary>
        /// A keepalive UUID carrying the watched id is reported and one carrying another id is not.
        /// The overflow payload is reported at the known address but not at an address the device
        /// has not been linked to.
        /// </summary>
        [Theory]
        [InlineData("keepalive", Address, "-50")]
        [InlineData("keepalive-other", Address, "")]
        [InlineData("ios", Address, "-50")]
        [InlineData("ios", NewAddress, "")]
        public void HeartbeatReportsTheSignalOfTheWatchedDeviceOnly(string kind, ulong address, string expected)
        {
            var rssis = new List<short>();
            var heartbeat = StartHeartbeat(new BleConnection { DeviceId = DeviceId }, rssis);
            try
            {
                BluetoothLEStack.ReceiveAdvertisement(address, -50, BluetoothLEAdvertisementType.ConnectableUndirected, Advertisement(kind));

                Assert.Equal(expected, string.Join(", ", rssis));
            }
            finally
            {
                heartbeat.StopDetectingHeartbeat();
            }
        }

        [Fact]
        public void IosOverflowDataFollowsTheDeviceToItsNewAddress()
        {
            var rssis = new List<short>();
            var device = new BleConnection { DeviceId = DeviceId };
            var heartbeat = StartHeartbeat(device, rssis);
            try
            {
                // Seen at its known address, the device's overflow data is recorded; with it the
                // device is recognised at a new address, which is then added.
                BluetoothLEStack.ReceiveAdvertisement(Address, -50, BluetoothLEAdvertisementType.ConnectableUndirected, Advertisement("ios"));
                BluetoothLEStack.ReceiveAdvertisement(NewAddress, -55, BluetoothLEAdvertisementType.ConnectableUndirected, Advertisement("ios"));

                Assert.Equal(new short[] { -50, -55 }, rssis);
                Assert.True(device.HasBluetoothAddress(NewAddress));
            }
            finally
            {
                heartbeat.StopDetectingHeartbeat();
            }
        }

        /// <summary>
        /// The device is known only at Address when watching starts.
        /// </summary>
        private static HeartbeatDetector StartHeartbeat(BleConnection device, List<short> rssis)
        {
            device.AddBluetoothAddress(Address);
            var heartbeat = new HeartbeatDetector { RssiChanged = rssi => rssis.Add(rssi) };
            heartbeat.StartDetectingHeartbeat(device);
            return heartbeat;
        }

        /// <summary>
        /// Advertising data as a phone sends it: flags, then either one 128-bit service UUID (least
        /// significant byte first) or, for an iPhone in the background, Apple's overflow area.
        /// </summary>
        private static byte[] Advertisement(string kind)
        {
            if (kind == "ios")
            {
                // The same bytes are returned for every device, so a device can be matched only by
                // its address or by overflow data recorded earlier.
                return ("02011A" + "14FF4C0001" + "0000000000000000000000000000C0DE").ToByteArray();
            }

            // For "pairing", the first 24 characters of the GUID's standard string form are its
            // first four groups with their hyphens, so the device id supplies the fifth group.
            string prefix = kind == "pairing" ? SystemConfiguration.GetInstance().SystemUuid.ToString().Substring(0, 24)
                : kind == "scan" ? GuidService.GetInstance().ScanGuidAsString()
                : kind.StartsWith("keepalive") ? GuidService.GetInstance().KeepAliveGuidAsString()
                : "12345678-9abc-def0-1234-";
            // Format "N" gives the 32 hex digits without hyphens, in the order they are written.
            string uuid = new Guid(prefix + (kind == "keepalive-other" ? "0000000000ff" : DeviceId)).ToString("N");
            // The 16 bytes parsed from the digits are reversed, so the device id group comes first
            // in the payload.
            return ("020106" + "1107").ToByteArray().Concat(uuid.ToByteArray().Reverse()).ToArray();
        }
    }
}
