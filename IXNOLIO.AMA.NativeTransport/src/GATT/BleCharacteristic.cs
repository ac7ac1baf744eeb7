/*
 * Wraps a Windows GATT characteristic so callers can write byte arrays to it, switch indications
 * and notifications on and off, and receive incoming values as byte arrays. Enabling or disabling
 * is done by writing the characteristic's client configuration descriptor. IsIndicateSet and
 * IsNotifySet cache the last known state, so repeated set or stop calls return early without
 * contacting the device. Each incoming buffer travels from the platform event through
 * Characteristic_ValueChanged, SetValue and OnValueChanged to this class's ValueChanged event.
 * Every construction increments a counter shared by all instances, which is logged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AmaUtils;
using NLog;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace IXNOLIO.AMA.NativeTransport.GATT
{
    [ExcludeFromCoverage]
    public partial class BleCharacteristic : IBleCharacteristic, IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by all instances and incremented with Interlocked, so constructors running at the
        /// same time do not lose counts.
        /// </summary>
        private static int instanceCount;

        private bool disposed;

        /// <summary>
        /// Latest received value as a byte array, replaced by SetValue on every incoming event.
        /// </summary>
        private byte[] data;

        /// <summary>
        /// Platform buffer that data was copied from, kept from the latest incoming event.
        /// </summary>
        private IBuffer rawData;

        public BleCharacteristic(GattCharacteristic characteristic)
        {
            Log.Trace($"Creating BleCharacteristic with Uuid {characteristic.Uuid}");
            Characteristic = characteristic;
            Uuid = Characteristic.Uuid.ToString();
            // The handler is hooked before any SetIndicateAsync or SetNotifyAsync call, so the
            // first value delivered after enabling is not missed.
            characteristic.ValueChanged += Characteristic_ValueChanged;

            Interlocked.Increment(ref instanceCount);

            Log.Debug($"Currently there are {instanceCount} BleCharacteristic instances");
        }

        public event ValueChangedEventHandler ValueChanged;

        private GattCharacteristic Characteristic { get; set; }

        /// <summary>
        /// Cached outcome of the last indicate configuration, which is not re-read from the device;
        /// set and stop decide on an early return from it.
        /// </summary>
        private bool IsIndicateSet { get; set; }

        private bool IsNotifySet { get; set; }

        private string Uuid { get; }

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization.
        /// </summary>
        ~BleCharacteristic()
        {
            Log.Trace($"Finalizing characteristic with UUID '{Uuid}'");
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns true only when the platform reports Success. Any other status is logged with its
        /// protocol error and returns false, while exceptions are logged and rethrown to the
        /// caller.
        /// </summary>
        public async Task<bool> WriteDataAsync(byte[] dataToWrite)
        {
            try
            {
                Log.Trace("Try writing data to characteristic");

                GattCharacteristicProperties properties = Characteristic.CharacteristicProperties;

                // Either write property is enough, and the write uses the one present. When
                // neither is present, this returns false without contacting the device.
                if (!properties.HasFlag(GattCharacteristicProperties.Write) && !properties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                {
                    Log.Error("Characteristic is not writable");
                    return false;
                }

                var writeSuccessful = false;

                // DataWriter copies dataToWrite into a new IBuffer, and DetachBuffer passes that
                // buffer on to the write call.
                DataWriter dataWriter = new DataWriter();
                dataWriter.WriteBytes(dataToWrite);
                IBuffer buffer = dataWriter.DetachBuffer();

                // BT_Code: Writes the value from the buffer to the characteristic.
                GattWriteResult result = await Characteristic.WriteValueWithResultAsync(buffer, properties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse) ? GattWriteOption.WriteWithoutResponse : GattWriteOption.WriteWithResponse);

                // When both write properties are present, WriteWithoutResponse is chosen. For
                // example, a characteristic that advertises both Write and WriteWithoutResponse is
                // written without waiting for an acknowledgement.
                if (result.Status == GattCommunicationStatus.Success)
                {
                    writeSuccessful = true;
                    Log.Trace("Data successfully written.");
                }
                else
                {
                    Log.Error($"Could not write data because of {GattProtocolErrorParser.GetErrorString(result.ProtocolError)}");
                }

                return writeSuccessful;
            }
            catch (Exception e)
            {
                Log.Error(e, $"Could not write to characteristic because of an unexpected exception. {e.Message}. Errortype: {e.GetType()}");
                throw;
            }
        }

        /// <summary>
        /// Returns true at once when already set. Otherwise it fetches the descriptors uncached and
        /// then writes Indicate, limited by TimeoutAfter(2000). Success sets the flag, while
        /// ProtocolError or Unreachable clear it. Any other status leaves it false, as the early
        /// return guarantees. A TimeoutException clears it, and other exceptions reach the caller.
        /// </summary>
        public async Task<bool> SetIndicateAsync()
        {
            if (IsIndicateSet)
            {
                return IsIndicateSet;
            }

            Log.Trace("Start indicating");

            try
            {
                // BT_Code: Get all the child descriptors of a characteristic. Use the cache mode to specify uncached descriptors only 
                // when the client has explicitly subscribed for value change notifications.
                await Characteristic.GetDescriptorsAsync(BluetoothCacheMode.Uncached);

                // Start, set indicate.
                GattWriteResult result = await Characteristic
                    .WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate)
                    .AsTask()
                    .TimeoutAfter(2000);

                Log.Trace($"Indicating status is '{result.Status}' with ProtocolError '{GattProtocolErrorParser.GetErrorString(result.ProtocolError)}'");

                if (result.Status == GattCommunicationStatus.Success)
                {
                    IsIndicateSet = true;
                }
                else if (result.Status == GattCommunicationStatus.ProtocolError)
                {
                    IsIndicateSet = false;
                }
                else if (result.Status == GattCommunicationStatus.Unreachable)
                {
                    IsIndicateSet = false;
                }
            }
            catch (TimeoutException)
            {
                Log.Trace("Starting indicate timedout. Assuming connection broke anyway so IsIndicateSet will be 'false'");
                IsIndicateSet = false;
            }

            return IsIndicateSet;
        }

        /// <summary>
        /// Returns true when indication is off afterwards. A non-success status is only logged, so
        /// the flag stays set and the result is false. Any exception clears the flag and reports
        /// true, treating the link as broken.
        /// </summary>
        public async Task<bool> StopIndicateAsync()
        {
            if (!IsIndicateSet)
            {
                return !IsIndicateSet;
            }

            Log.Trace("Stop indicating");

            try
            {
                // Stop, clear indicate.
                GattCommunicationStatus status = await Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.None);

                if (status == GattCommunicationStatus.Success)
                {
                    IsIndicateSet = false;
                }
                else
                {
                    Log.Debug($"Could not stop indicate because of {status}");
                }
            }
            catch (Exception e)
            {
                Log.Warn("Could not stop indicate: " + e.Message + ". Assuming that the connection broke anyway so setting IsIndicateSet to false.");
                IsIndicateSet = false;
            }

            Log.Trace($"Indicating stopped: {!IsIndicateSet}");

            return !IsIndicateSet;
        }

        /// <summary>
        /// Uses the same early return and status mapping as SetIndicateAsync, but without the
        /// descriptor fetch or a timeout. Exceptions from the descriptor write reach the caller.
        /// </summary>
        public async Task<bool> SetNotifyAsync()
        {
            if (IsNotifySet)
            {
                return IsNotifySet;
            }

            Log.Trace("Start notifying");

            // Start, set notify.
            GattCommunicationStatus status = await Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);

            if (status == GattCommunicationStatus.Success)
            {
                IsNotifySet = true;
            }
            else if (status == GattCommunicationStatus.ProtocolError)
            {
                IsNotifySet = false;
            }
            else if (status == GattCommunicationStatus.Unreachable)
            {
                IsNotifySet = false;
            }

            return IsNotifySet;
        }

        /// <summary>
        /// Returns true when notification is off afterwards. ProtocolError and Unreachable keep the
        /// flag set, and so does any other non-success status, so the result is false. Any
        /// exception clears the flag and returns true.
        /// </summary>
        public async Task<bool> StopNotifyAsync()
        {
            if (!IsNotifySet)
            {
                return !IsNotifySet;
            }

            Log.Trace("Stop notifying");

            try
            {
                // Stop, clear notify.
                GattCommunicationStatus status = await Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.None);

                if (status == GattCommunicationStatus.Success)
                {
                    IsNotifySet = false;
                }
                else if (status == GattCommunicationStatus.ProtocolError)
                {
                    IsNotifySet = true;
                }
                else if (status == GattCommunicationStatus.Unreachable)
                {
                    IsNotifySet = true;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Could not stop notify: " + e.Message + ". Assuming that the connection broke anyway so setting IsNotifySet to false.");
                IsNotifySet = false;
            }

            return !IsNotifySet;
        }

        /// <summary>
        /// Platform handler hooked in the constructor; each notification or indication buffer is
        /// passed to SetValue.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            Log.Trace("Value changed!");
            SetValue(args.CharacteristicValue);
        }

        /// <summary>
        /// Overwrites rawData and data each time, so both hold only the latest value. The array
        /// produced by CopyToByteArray is the same instance that subscribers receive in the event
        /// args.
        /// </summary>
        private void SetValue(IBuffer buffer)
        {
            rawData = buffer;

            CryptographicBuffer.CopyToByteArray(rawData, out data);

            OnValueChanged(new ValueChangedEventArgs(data));
        }

        /// <summary>
        /// The null-conditional invoke makes an incoming value with no subscribers a no-op instead
        /// of a NullReferenceException.
        /// </summary>
        private void OnValueChanged(ValueChangedEventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }
    }
}
