using System;
using System.Threading.Tasks;

namespace IXNOLIO.AMA.NativeTransport.GATT
{
    /// <summary>
    /// Wraps one GATT characteristic; implementations release their subscription and device handles
    /// on Dispose.
    /// </summary>
    public interface IBleCharacteristic : IDisposable
    {
        /// <summary>
        /// Fires when data for a subscribed GattCharacteristic is received
        /// </summary>
        event ValueChangedEventHandler ValueChanged;

        /// <summary>
        /// Writes data to the GattCharacteristic
        /// </summary>
        /// <param name="dataToWrite"> The data to be written</param>
        /// <returns> True if writing succeeded, false otherwise</returns>
        Task< bool > WriteDataAsync( byte[] dataToWrite );

        /// <summary>
        /// Enables Indication on the GattCharacteristic
        /// Subscribes the ValueChanged event
        /// </summary>
        /// <returns> True if Indication is set, false otherwise</returns>
        Task< bool > SetIndicateAsync();

        /// <summary>
        /// Disables Indication on the GattCharacteristic
        /// Removes the ValueChanged Event
        /// </summary>
        /// <returns> True if GattCharacteristic does not longer Indicate, false otherwise</returns>
        Task< bool > StopIndicateAsync();

        /// <summary>
        /// Enables Notifications on the GattCharacteristic
        /// Subscribes the ValueChanged event
        /// </summary>
        /// <returns> True if Notification is set, false otherwise</returns>
        Task< bool > SetNotifyAsync();

        /// <summary>
        /// Disables Notification on the GattCharacteristic
        /// Removes the ValueChanged Event
        /// </summary>
        /// <returns> True if GattCharacteristic does not longer Notify, false otherwise</returns>
        Task< bool > StopNotifyAsync();
    }
}
