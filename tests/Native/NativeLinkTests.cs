/*
 * Runs the native transport against BleLink, the phone side, which reaches the stack through the
 * loopback port that ListenForPeers opens. Port is lazy, so the listener starts once and every
 * test shares it. The tests cover the detector seeing a scanning phone and then a pairing one,
 * pairing detection after a Bluetooth restart, and a BleConnection carrying packets both ways.
 * Each expected event completes a TaskCompletionSource with TrySetResult, so repeat reports do no
 * harm, and TimeoutAfterSeconds bounds every wait.
 */
using System;
using System.Threading.Tasks;
using IXNOLIO.AMA.NativeTransport;
using IXNOLIO.AMA.NativeTransport.Connection;
using IXNOLIO.AMA.NativeTransport.GATT;
using Phone;
using Tests.Tcp;
using Windows.Devices.Bluetooth;
using WinRT;
using Xunit;

namespace Tests.Native
{
    /// <summary>
    /// The native transport against the phone stand-in's Bluetooth LE side, joined through the
    /// stack stand-in's loopback socket.
    /// </summary>
    public class NativeLinkTests
    {
        /// <summary>
        /// ListenForPeers(0) returns the port it is listening on, and Lazy makes the first test
        /// that uses it open the listener.
        /// </summary>
        private static readonly Lazy<int> Port = new Lazy<int>(() => BluetoothLEStack.ListenForPeers(0));

        [Fact]
        public async Task VisibleTargetDetectorSeesTheScanningThenThePairingPhone()
        {
            var scanned = new TaskCompletionSource<string>();
            var pairing = new TaskCompletionSource<string>();
            var detector = new TargetDetector
            {
                ServiceProviderDetected = connection => Task.FromResult(scanned.TrySetResult(connection.DeviceId)),
                PairingRequested = connection => Task.FromResult(pairing.TrySetResult(connection.DeviceId))
            };
            detector.Start();
            detector.MakeVisible();
            using (var link = new BleLink("scan@corp.example", Port.Value))
            {
                try
                {
                    link.Start();
                    Assert.Equal(link.DeviceId, await scanned.Task.TimeoutAfterSeconds(5));
                    // Before "pair" is run, a phone that is only scanning must not be reported as
                    // requesting pairing.
                    Assert.False(pairing.Task.IsCompleted);

                    link.Run("pair");
                    Assert.Equal(link.DeviceId, await pairing.Task.TimeoutAfterSeconds(5));
                }
                finally
                {
                    detector.Stop();
                }
            }
        }

        [Fact]
        public async Task PairingWatcherRunsAgainAfterABluetoothRestart()
        {
            var pairing = new TaskCompletionSource<string>();
            var detector = new TargetDetector { PairingRequested = connection => Task.FromResult(pairing.TrySetResult(connection.DeviceId)) };
            detector.Start();
            try
            {
                // Bluetooth is restarted after the detector has started and before the phone
                // appears, so pairing must be detected by the watcher as it runs after the
                // restart.
                await BluetoothLeHelper.Context.RestartBluetoothAsync();
                using (var link = new BleLink("restart@corp.example", Port.Value))
                {
                    link.Start();
                    link.Run("pair");
                    Assert.Equal(link.DeviceId, await pairing.Task.TimeoutAfterSeconds(5));
                }
            }
            finally
            {
                detector.Stop();
            }
        }

        [Fact]
        public async Task BleConnectionCarriesPacketsBothWays()
        {
            var atPhone = new TaskCompletionSource<byte[]>();
            var atPc = new TaskCompletionSource<byte[]>();
            using (var link = new BleLink("gatt@corp.example", Port.Value) { DataDelegate = data => atPhone.TrySetResult(data) })
            {
                link.Start();
                // Polls up to 50 times at 100 ms, about five seconds, until the stack resolves the
                // phone's address.
                for (int i = 0; i < 50 && await BluetoothLEDevice.FromBluetoothAddressAsync(link.Address) == null; i++)
                {
                    await Task.Delay(100);
                }

                // DataDelegate receives each packet that arrives from the phone.
                var connection = new BleConnection { DeviceId = link.DeviceId, DataDelegate = data => atPc.TrySetResult(data) };
                connection.AddBluetoothAddress(link.Address);
                try
                {
                    Assert.True(await connection.ConnectAsync());
                    await connection.SendAsync(new byte[] { 1, 2, 3 });
                    // Each direction completes its own task, so the order in which the two packets
                    // arrive does not matter.
                    await link.SendAsync(new byte[] { 4, 5 });

                    Assert.Equal(new byte[] { 1, 2, 3 }, await atPhone.Task.TimeoutAfterSeconds(5));
                    Assert.Equal(new byte[] { 4, 5 }, await atPc.Task.TimeoutAfterSeconds(5));
                }
                finally
                {
                    connection.Dispose();
                }
            }
        }
    }
}
