using System.Threading;

namespace IXNOLIO.AMA.NativeTransport.GATT
{
    public partial class BleCharacteristic
    {
        /// <summary>
        /// Runs once, from Dispose or the finalizer; only Dispose lets go of the characteristic,
        /// since on the finalizer path it may already be finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                Log.Trace("Already disposed, won't do anything.");
                return;
            }

            if (disposing)
            {
                Log.Debug($"Disposing characteristic with UUID '{Uuid}'...");
                Characteristic.ValueChanged -= Characteristic_ValueChanged;
                Characteristic = null;
                data = null;
                rawData = null;
            }

            Interlocked.Decrement(ref instanceCount);
            Log.Debug($"Currently there are {instanceCount} BleCharacteristic instances");
            disposed = true;
        }
    }
}
