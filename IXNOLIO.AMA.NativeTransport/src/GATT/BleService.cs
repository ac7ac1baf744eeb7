/*
 * Wraps a Windows GATT service and keeps its characteristics in a cache keyed by UUID, each held
 * as a BleCharacteristic. CreateAsync is the only way to build one. It loads the characteristics
 * at once only when the device is unpaired. Otherwise the first send or receive lookup loads them.
 * A static counter tracks how many instances are live, and disposal releases the cached
 * characteristics and the underlying service.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using AmaUtils.Exceptions;

using NLog;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;


namespace IXNOLIO.AMA.NativeTransport.GATT
{
    [AmaUtils.ExcludeFromCoverage]
    public class BleService : IBleService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by all instances. It goes up once per construction and down once per first
        /// dispose through either path, and Interlocked keeps concurrent updates from being lost.
        /// </summary>
        private static int instanceCount;

        /// <summary>
        /// Blocks repeat disposal, which would otherwise decrement the instance counter more than
        /// once.
        /// </summary>
        private bool disposed;

        public static async Task<BleService> CreateAsync(GattDeviceService gattService)
        {
            var newServiceInstance = new BleService(gattService);
            
            if (!gattService.Device.DeviceInformation.Pairing.IsPaired)
                await newServiceInstance.GetAllCharacteristics();

            return newServiceInstance;
        }

        private BleService(GattDeviceService service)
        {
            Service = service;
            Uuid = Service.Uuid.ToString();

            Log.Trace("Creating service with UUID " + Uuid);

            Interlocked.Increment(ref instanceCount);
            Log.Debug($"Currently there are {instanceCount} BleService instances");
        }

        /// <summary>
        /// Passes false, so only the counter and flag are updated and managed members are left
        /// alone.
        /// </summary>
        ~BleService()
        {
            Log.Trace("Finalizing BleService...");
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // After an explicit dispose the finalizer no longer runs, so the counter is not
            // decremented a second time.
            GC.SuppressFinalize(this);
        }

        private string Uuid { get; }

        private Dictionary<Guid, IBleCharacteristic> Characteristics { get; } = new Dictionary<Guid, IBleCharacteristic>();

        /// <summary>
        /// Stays false until a read succeeds, and disposal resets it.
        /// </summary>
        private bool CharacteristicsLoaded { get; set; } = false;

        private GattDeviceService Service { get; set; }

        public async Task<IBleCharacteristic> GetSendCharacteristicAsync()
        {
            Log.Trace("Getting sendcharacteristic");

            if (!this.CharacteristicsLoaded) await this.GetAllCharacteristics();

            // Returns null if the service lacks this UUID or the last load ended with a status
            // other than Success.
            return this.Characteristics.ContainsKey(AmaCharacteristics.SendGuid) ? this.Characteristics[AmaCharacteristics.SendGuid] : null;
        }

        public async Task<IBleCharacteristic> GetReceiveCharacteristicAsync()
        {
            Log.Trace("Getting receive characteristic");

            if (!this.CharacteristicsLoaded) await this.GetAllCharacteristics();

            return this.Characteristics.ContainsKey(AmaCharacteristics.ReceiveGuid) ? this.Characteristics[AmaCharacteristics.ReceiveGuid] : null;
        }

        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                Log.Trace("Already disposed, won't do anything.");
                return;
            }

            if (disposing)
            {
                // Free any other managed objects here.
                Log.Debug($"Disposing BleService with {this.Characteristics.Count} characteristics...");

                if (this.Characteristics != null)
                {
                    // Each cached characteristic is disposed before the dictionary is emptied.
                    foreach (var c in this.Characteristics) c.Value?.Dispose();

                    this.Characteristics?.Clear();
                    this.CharacteristicsLoaded = false;
                }

                this.Service?.Dispose();
                this.Service = null;
            }

            Log.Trace("Finished disposing BleService.");

            Interlocked.Decrement(ref instanceCount);
            Log.Debug($"Currently there are {instanceCount} BleService instances");
            this.disposed = true;
        }

        private async Task GetAllCharacteristics()
        {
            Log.Trace($"(Re-)Loading characteristics");
            // Clearing first means a failed read leaves the cache empty rather than stale.
            this.Characteristics.Clear();

            GattCharacteristicsResult result = await this.Service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
            Log.Debug($"Result of loading characteristics is {result.Status}");

            // AccessDenied throws, but any other non-Success status returns quietly with
            // CharacteristicsLoaded still false, so the next lookup tries again.
            if (result.Status == GattCommunicationStatus.AccessDenied)
            {
                throw new MomTheBTStackDidItAgainException("Got access denied. Cannot recover from this!");
            }

            if (result.Status == GattCommunicationStatus.Success)
            {
                foreach (GattCharacteristic c in result.Characteristics)
                {
                    // If a UUID appears twice in the result, the first entry is kept and the later
                    // one is skipped, so Add cannot throw.
                    if (!this.Characteristics.ContainsKey(c.Uuid))
                        this.Characteristics.Add(c.Uuid, new BleCharacteristic(c));
                }

                this.CharacteristicsLoaded = true;
            }
        }
    }
}
