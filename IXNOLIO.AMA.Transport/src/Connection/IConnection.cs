using System;
using System.Threading.Tasks;
using AMAP;

namespace IXNOLIO.AMA.Transport.Connection
{
    /// <summary>
    /// A transport for AMAP that also tracks connection health and the Bluetooth addresses it
    /// answers to.
    /// </summary>
    public interface IConnection : IAmapTransport
    {
        /// <summary>
        /// Event for Connection Lost. 
        /// </summary>
        TransportDelegates.ConnectionLostDelegate ConnectionLost { get; set; }

        /// <summary>
        /// Event for Connection Re-established.
        /// </summary>
        TransportDelegates.ConnectionReEstablishedDelegate ConnectionReEstablished { get; set; }

        /// <summary>
        /// Used from LitheAma to identify the ama connection
        /// </summary>
        string DeviceId { get; set; }

        /// <summary>
        /// A unique identifier provided by the underlying implementation.
        /// </summary>
        string SystemDeviceId { get; }

        /// <summary>
        /// True if the connection is not complete, but with struggle. False otherwise. 
        /// </summary>
        bool Reconnecting { get; }

        DateTime LastActivity { get; set; }

        Task<bool> DisconnectAsync();

        void Dispose();

        Task<bool> ConnectAsync();

        /// <summary>
        /// One connection can own several addresses, so matching goes through this check rather
        /// than a single address field.
        /// </summary>
        bool HasBluetoothAddress(ulong address);

        void AddBluetoothAddress(ulong address);

        /// <summary>
        /// Marks the connection as recently active.
        /// </summary>
        void Touch();

        /// <summary>
        /// Takes an untyped wrapper so the contract does not depend on a specific Bluetooth API.
        /// </summary>
        Task UpdateBleObjects(object deviceWrapper);
    }
}
