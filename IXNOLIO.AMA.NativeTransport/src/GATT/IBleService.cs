using System;
using System.Threading.Tasks;

namespace IXNOLIO.AMA.NativeTransport.GATT
{
    /// <summary>
    /// Callers must handle a null characteristic from either getter when the device lacks it.
    /// </summary>
    public interface IBleService : IDisposable
    {
        /// <summary>
        /// Tries to fetch the GattCharacteristic which is used to send Data to the connected Device
        /// </summary>
        /// <returns> The found send-GattCharacteristic if there is one, null otherwise</returns>
        Task< IBleCharacteristic > GetSendCharacteristicAsync();

        /// <summary>
        /// Tries to fetch the GattCharacteristic which is used to receive Data from the connected Device
        /// </summary>
        /// <returns> The found receive-GattCharacteristic if there is one, null otherwise</returns>
        Task< IBleCharacteristic > GetReceiveCharacteristicAsync();
    }
}
