using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using NLog;
using Tpm2Lib;
using Fallback.Registry;
using Fallback.Util;
using static AmaUtils.ByteArrayToHexExtension;
using static AmaUtils.HexStringToByteExtension;

namespace Fallback.TPM
{
    /// <summary>
    /// All state is static, so the class holds at most one TPM connection and one registry service
    /// per process; Initialize must run before any call that uses tpm.
    /// </summary>
    internal class TpmAccess
    {
        private static Tpm2Lib.Tpm2 tpm;

        private static IRegistryService registryService;

        private static bool simulator;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Configures the API to use the TPM simulator.
        /// </summary>
        /// <param name="use">True to enable simulator usage, false to disable it.</param>
        internal static void UseSimulator(bool use)
        {
            simulator = use;
        }

        /// <summary>
        /// Connect to TPM.
        /// </summary>
        internal static void Initialize()
        {
            Tpm2Device tpmDevice;

            // Set UseSimulator before Initialize; changing it afterwards has no effect on an open
            // connection.
            if (simulator)
            {
                // create one connection
                tpmDevice = new TcpTpmDevice("127.0.0.1", 2321);
            }
            else
            {
                tpmDevice = new TbsDevice();
            }

            tpmDevice.Connect();
            tpm = new Tpm2(tpmDevice);
            // The simulator starts powered off, so it is power-cycled and started with Su.Clear;
            // the hardware TPM is already running and is not restarted.
            if(simulator)
            {
                tpm._GetUnderlyingDevice().PowerCycle();
                tpm.Startup(Su.Clear);
            }          
        }

        /// <summary>
        /// Dispose all ressources after use
        /// </summary>
        internal static void Dispose()
        {
            tpm?.Dispose();
            // Dropping the registry service means the next store or auth change creates a fresh
            // RegistryService, even if a fake was set.
            registryService = null;
        }

        /// <summary>
        /// Create the primary key for signing
        /// </summary>
        /// <returns> The cleared TPM Handle, for further use (i.e. signing and background windows login)</returns>
        internal static TpmHandle CreateEccPrimaryKey()
        {
            Log.Info("Creating primary ECC storage key...");

            // Create primary ECC key 

            var eccStorageParent = new TpmPublic(TpmAlgId.Sha1,
                                                 ObjectAttr.Restricted | ObjectAttr.Decrypt |
                                                 ObjectAttr.FixedTPM | ObjectAttr.FixedParent |
                                                 ObjectAttr.SensitiveDataOrigin | ObjectAttr.UserWithAuth,
                                                 null,
                                                 new EccParms(new SymDefObject(TpmAlgId.Aes, 128, TpmAlgId.Cfb),
                                                              new NullAsymScheme(), EccCurve.NistP256, new NullKdfScheme()),
                                                 new EccPoint());

            // generate the password storage parent from the password and account name
            var psrPwdPubBytes = Encoding.ASCII.GetBytes("IXNOLIO");
            var eccPsrStorageParentPWBytes = Encoding.ASCII.GetBytes("IXNOLIOFallback");

            // The auth value and the unique bytes are fixed, so every call in the owner hierarchy
            // recreates the same primary key; stored signing-key blobs can only be loaded under
            // that same parent.
            var eccRootSensCreate = new SensitiveCreate(eccPsrStorageParentPWBytes, null);

            // Create the primary key in the owner hierarchy.
            var hPrimary = tpm.CreatePrimary(TpmRh.Owner, eccRootSensCreate, eccStorageParent, psrPwdPubBytes,
                                             new PcrSelection[] { }, out var primaryPublic, out var creationData, out var creationHash, out var creationTicket);

            Log.Info("Primary ECC storage key created.");

            // return the handle so the signing key can be created
            return hPrimary;
        }

        /// <summary>
        /// Create the signing key
        /// </summary>
        /// <param name="primHandle">The basis key for creating the sub-key for signing</param>
        /// <param name="upn">UPN of the user</param>
        /// <param name="keyAuth">The TPM auth value for the user's password</param>
        /// <param name="publicKey">The generated public key for the user</param>
        /// <returns></returns>
        internal static TpmHandle CreateSigningKey(TpmHandle primHandle, string upn, byte[] keyAuth, out TpmPublic publicKey)
        {
            // RSA signing key
            Log.Info("Creating signing key...");

            // No symmetric part and a null scheme leave the key unrestricted, so Sign must name
            // the scheme on each call.
            var rsaParms = new RsaParms(new SymDefObject(),
                                        new NullAsymScheme(), 2048, 0);

            // Without Restricted the key can sign any supplied digest, not only TPM-made ones.
            var rsaPub = new TpmPublic(TpmAlgId.Sha1,
                                       ObjectAttr.Sign | ObjectAttr.FixedTPM | ObjectAttr.FixedParent |
                                       ObjectAttr.SensitiveDataOrigin |
                                       ObjectAttr.UserWithAuth, new byte[] { },
                                       rsaParms, new Tpm2bPublicKeyRsa());

            // keyAuth becomes the key's password; it must be passed again to Sign and as oldAuth
            // to ChangeKeyAuthentication.
            var rsaSigningKeySensCreate = new SensitiveCreate(keyAuth, new byte[] { });

            TpmHandle signingKeyHandle;

            // take the user part of the UPN
            var userPart = upn.Split('@')[0];

            // create a key label from the marker and the user part
            var signingKeyLabel = "IXNOLIO/" + userPart;
            // Users with the same part before '@' in different domains get the same label, and the
            // later key overwrites the earlier registry value.
            var signingKeyLabelBytes = Encoding.UTF8.GetBytes(signingKeyLabel);
            // The private blob is wrapped by the primary key, so it is only usable while the
            // primary from CreateEccPrimaryKey is loaded.
            var privateBlob = tpm.Create(primHandle, rsaSigningKeySensCreate, rsaPub, signingKeyLabelBytes, new PcrSelection[] { },
                                         out publicKey, out var creationData, out var creationHash, out var creationTicket);

            // get a handle to the created key so it can be used directly
            signingKeyHandle = tpm.Load(primHandle, privateBlob, publicKey);

            Log.Info("Signing key created.");

            // Storing after the Load means a failed load leaves the registry unchanged.
            StoreEncryptedKeys(signingKeyLabel, privateBlob.GetTpmRepresentation(), publicKey.GetTpmRepresentation());

            return signingKeyHandle;
        }

        /// <summary>
        /// Change authorization of signing key
        /// </summary>
        /// <param name="upn">UPN of the user</param>
        /// <param name="oldAuth">The old authentification key</param>
        /// <param name="newAuth">The new authentification key</param>
        internal static void ChangeKeyAuthentication(string upn, byte[] oldAuth, byte[] newAuth)
        {
            // A fake set through SetRegistryService is kept; a real service is created only when
            // none is present.
            if (registryService == null)
            {
                registryService = new RegistryService();
            }
            var userPart = upn.Split('@')[0];

            var label = "IXNOLIO/" + userPart;

            //get encrypted key values
            var registryKeys = registryService.Load(label).ToString();

            // The stored value has the form privateHex|publicHex, as written by
            // StoreEncryptedKeys; if no value exists, Load returns null and the ToString call
            // throws.
            var blobs = registryKeys.Split('|');
            var privateBlob = blobs[0];
            var publicBlob = blobs[1];

            //deserialize keys
            var privateStruct = Marshaller.FromTpmRepresentation<TpmPrivate>(privateBlob.ToByteArray());
            var publicStruct = Marshaller.FromTpmRepresentation<TpmPublic>(publicBlob.ToByteArray());

            //load and change
            var primHandle = CreateEccPrimaryKey();
            // Both handles are flushed after the change, also when it fails, so a call leaves no
            // loaded objects in the TPM.
            var hSignKey = tpm.Load(primHandle, privateStruct, publicStruct);
            hSignKey.SetAuth(oldAuth);

            // ObjectChangeAuth returns a new private blob under the same parent; the old blob
            // still works with the old password, so only overwriting the registry value retires
            // it.
            TpmPrivate newEncryptedKeys;
            try
            {
                newEncryptedKeys = tpm.ObjectChangeAuth(hSignKey, primHandle, newAuth);
            }
            finally
            {
                ClearHandle(hSignKey);
                ClearHandle(primHandle);
            }

            //finish
            StoreEncryptedKeys(label, newEncryptedKeys.GetTpmRepresentation(), publicStruct.GetTpmRepresentation());
        }

        /// <summary>
        /// Set regsitry service manualy
        /// </summary>
        /// <param name="fake">The fake registry service</param>
        internal static void SetRegistryService(IRegistryService fake)
        {
            registryService = fake;
        }

        /// <summary>
        /// Create the signature using the TPM
        /// </summary>
        /// <param name="signingKeyHandle">The generated signing key</param>
        /// <param name="keyAuth">The TPM auth value for the user's password</param>
        /// <param name="algorithmToUse">The algorithm to use for signing (SHA1, SHA256, SHA512)</param>
        /// <param name="messageToSign">The message to be signed</param>
        /// <returns></returns>
        internal static byte[] Sign(TpmHandle signingKeyHandle, byte[] keyAuth, string algorithmToUse, byte[] messageToSign)
        {
            // convert given algorithm to tpm-usable representation (e.g. "SHA256" => Sha256)
            TpmAlgId algorithm = AlgorithmHelper.GetTpmAlgorithm(algorithmToUse);

            // compute hash of the message
            TpmHash digest = TpmHash.FromData(algorithm, messageToSign);

            // A null ticket is only accepted because the key is unrestricted.
            TkHashcheck valid = TpmHashCheck.Null();
            ISignatureUnion signature = tpm[keyAuth].Sign(signingKeyHandle, digest, new SchemeRsassa(algorithm), valid);
            SignatureRsassa sig = signature as SignatureRsassa;
            // Returns null if the TPM gives back a signature that is not RSASSA.
            return sig?.sig;
        }

        /// <summary>
        /// Flushes a TPM handle
        /// </summary>
        /// <param name="handle">The handle to be flushed</param>
        internal static void ClearHandle(TpmHandle handle)
        {
            // Handles from CreatePrimary, CreateSigningKey and Load stay in TPM memory until
            // flushed here.
            tpm?.FlushContext(handle);
        }

        /// <summary>
        /// Saves the created signing key into the registry
        /// </summary>
        /// <param name="keyName">Label of the key, built from the user part of the UPN</param>
        /// <param name="privateBlob">The encrypted private key information</param>
        /// <param name="publicBlob">The encrypted public key information</param>
        private static void StoreEncryptedKeys(string keyName, byte[] privateBlob, byte[] publicBlob)
        {
            Log.Trace("Serializing key blobs...");

            // Hex keeps the '|' separator unambiguous, since hex digits never contain it.
            var privateString = privateBlob.ToHex();
            var publicString = publicBlob.ToHex();
            
            if(registryService == null)
            {
                registryService = new RegistryService();
            }

            Log.Trace("Storing encrypted context in registry...");
            registryService.Store(keyName, privateString + "|" + publicString);

            Log.Trace("Encrypted context persisted.");
        }
    }
}
