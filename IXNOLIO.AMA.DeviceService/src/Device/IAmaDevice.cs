/*
 * Contract for one connected device: its identity and key exchange state, its transport connection
 * and status, and async operations for certificates, signing, decryption, key and certificate
 * import or deletion, FIDO2, and state or error messages. The signing, decryption, import, delete
 * and FIDO2 methods share their signatures with IAmaClient, whose HandleDisconnectFromDevice and
 * LockRequestReceived take an IAmaDevice.
 */
using AMAP;
using AMAP.Messages;
using IXNOLIO.AMA.Transport.Connection;
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DeviceService.Device
{
    public interface IAmaDevice
    {
        string DeviceId { get; set; }
        string ActualNonce { get; }
        string DeviceName { get; set; }
        KeyExchangeState KeyExchangeState { get; set; }
        IConnection Connection { get; }
        bool CheckingMovement { get; }
        bool IsConnected { get; }

        Task SendMachineNameAsync();
        Task<byte[]> GetCertificateAsync(byte[] certificateNameAsBytes);
        Task<byte[]> SignAsync(byte[] data, bool? pinNeeded, string callingProcessName, int timeout);
        Task<byte[]> SignAsync(TaggedValueList data, string callingProcessName, int timeout);
        Task<byte[]> DecryptAsync(TaggedValueList data, string callingProcessName, int timeout);
        Task<byte[]> ExchangeKeyForKeyImport(byte[] pubKeyBytes);
        Task<string> ImportKeysAsync(TaggedValueList data, string callingProcessName);
        Task<string> ImportCertificateAsync(TaggedValueList data, string callingProcessName);
        Task<string> DeleteCertificateAsync(TaggedValueList data, string callingProcessName);
        Task<byte[]> Fido2OperationAsync(TaggedValueList data);
        Task SyncDeviceCertificatesWithRegistry(string upn, bool ignoreCache);
        Task SendStateMessageAsync(AmaState state);
        Task SendErrorMessageAsync(ErrorMessage msg);
        void Touch();
        Task<bool> DoKeyExchangeIfNecessary();
        Task<bool> CheckMovementAsync();
        /// <summary>
        /// Dispose is declared here directly rather than inherited from IDisposable, so a using
        /// statement cannot take this interface type.
        /// </summary>
        void Dispose();
        void OnConnectionLost();
        void OnConnectionReestablished();
        Task<string> GetActualUpn();
    }
}
