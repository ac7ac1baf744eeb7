/*
 * Contract for the client holding a device session: session properties, callbacks for connection,
 * pairing, lock and login events, and operations for signing, decryption, certificates, key import
 * and FIDO2 whose signatures match those on IAmaDevice. AmaClientState saves PairedDevice's id,
 * LoggedInWithAma and Upn to a file and restores LoggedInWithAma, Upn and LastConnectedDeviceId
 * from it.
 */
using IXNOLIO.AMA.DeviceService.Device;
using System.Threading.Tasks;
using AMAP.Messages;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    interface IAmaClient
    {
        IAmaDevice PairedDevice { get; set; }
        bool LoggedInWithAma { get; set; }
        bool UseQrCodeForKeyExchange { get; set; }
        string LastConnectedDeviceId { get; set; }

        string Upn { get; set; }

        Task ServiceProviderDetected(IXNOLIO.AMA.Transport.Connection.IConnection device);
        Task PairingRequested(IXNOLIO.AMA.Transport.Connection.IConnection connection);
        Task Disconnect(bool sendMessage);
        void WaitForConnectionRestore();
        void OnResume();
        void HandleDisconnectFromDevice(IAmaDevice device);
        void LockRequestReceived(IAmaDevice device);
        Task LoginRequestReceived(IAmaDevice device, byte[] data);
        void SetCpReady(bool ready);

        Task SendActualStateAsync();
        void OnLockOrLogoff();
        void OnUnlockOrLogon();

        void OnConnectionStateChange(bool connected);

        Task ShowMessageAsync(string message);
        Task ShowSecurityCodeAsync(string securityCode);
        Task ClearSecurityCodeAsync(bool keyExchangeSuccess);

        Task LoginAttemptComplete(bool success, string errorText);

        Task<byte[]> GetCertificateAsync(byte[] serialAsBytes);
        /// <summary>
        /// One SignAsync overload takes raw bytes plus a nullable pinNeeded flag, the other a
        /// TaggedValueList with no separate flag; both take the calling process name and a timeout.
        /// </summary>
        Task<byte[]> SignAsync(byte[] data, bool? pinNeeded, string callingProcessName, int timeout);
        Task<byte[]> SignAsync(TaggedValueList data, string callingProcessName, int timeout);
        Task<byte[]> DecryptAsync(TaggedValueList data, string callingProcessName, int timeout);

        Task<byte[]> ExchangeKeyForKeyImport(byte[] pubKeyBytes);
        Task<string> ImportKeysAsync(TaggedValueList data, string callingProcessName);

        Task<string> ImportCertificateAsync(TaggedValueList data, string callingProcessName);

        Task<string> DeleteCertificateAsync(TaggedValueList data, string callingProcessName);

        Task<byte[]> Fido2OperationAsync(TaggedValueList data);
    }
}
