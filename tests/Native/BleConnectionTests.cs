using System.Threading.Tasks;
using AmaUtils.BLE;
using IXNOLIO.AMA.NativeTransport.Connection;
using IXNOLIO.AMA.NativeTransport.GATT;
using Tests.Tcp;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using WinRT;
using Xunit;

namespace Tests.Native
{
    /// <summary>
    /// BleConnection against phones declared straight to the stack stand-in.
    /// </summary>
    public class BleConnectionTests
    {
        [Theory]
        [InlineData(false, 0x1B2C3D4E5F01)]
        [InlineData(true, 0x1B2C3D4E5F02)]
        public async Task ConnectSucceedsWhenThePhoneComesInReachWhileItWaits(bool bonded, ulong address)
        {
            // Unbonded, the service query is tried again after a second; bonded, the device is
            // checked once a second.
            var phone = AddPhone(address, bonded, false);
            var connection = Connection(phone);
            try
            {
                var connect = connection.ConnectAsync();
                await Task.Delay(300);
                phone.IsConnectable = true;

                Assert.True(await connect.TimeoutAfterSeconds(5));
            }
            finally
            {
                connection.Dispose();
            }
        }

        [Fact]
        public async Task DisconnectAndServiceLoadFinishWhileAnotherConnectHoldsTheDevice()
        {
            var waitingPhone = AddPhone(0x1B2C3D4E5F03, true, false);
            var phone = AddPhone(0x1B2C3D4E5F04, false, true);
            var waiting = Connection(waitingPhone);
            var connected = Connection(phone);
            var loading = Connection(phone);
            try
            {
                Assert.True(await connected.ConnectAsync());
                // Holds the device while it waits for the bonded phone to become connectable.
                var connect = waiting.ConnectAsync();
                var disconnect = connected.DisconnectAsync();
                // Without a device, loading the service (as a send does after a lost link) creates it.
                var load = loading.AddListenersAsync();
                waitingPhone.IsConnectable = true;

                Assert.True(await disconnect.TimeoutAfterSeconds(5));
                Assert.Null(connected.BluetoothLeDevice);
                Assert.True(await load.TimeoutAfterSeconds(5));
                Assert.True(await connect.TimeoutAfterSeconds(5));
            }
            finally
            {
                waiting.Dispose();
                loading.Dispose();
            }
        }

        private static BleConnection Connection(RemoteDevice phone)
        {
            var connection = new BleConnection { DeviceId = phone.Name };
            connection.AddBluetoothAddress(phone.BluetoothAddress);
            return connection;
        }

        /// <summary>
        /// A phone with the AMAP service, as the phone stand-in declares it.
        /// </summary>
        private static RemoteDevice AddPhone(ulong address, bool bonded, bool connectable)
        {
            var phone = new RemoteDevice(address, $"{address:x12}") { IsPaired = bonded, IsConnectable = connectable, Write = (uuid, value) => true };
            phone.AddCharacteristic(GuidService.GetInstance().ServiceGuid(), AmaCharacteristics.SendGuid, GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse);
            phone.AddCharacteristic(GuidService.GetInstance().ServiceGuid(), AmaCharacteristics.ReceiveGuid, GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate);
            BluetoothLEStack.AddDevice(phone);
            return phone;
        }
    }
}
