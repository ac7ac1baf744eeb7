/*
 * Declares creation of a pipe key and decryption of received message bytes into plain bytes.
 */
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace IXNOLIO.AMA.DeviceService.IPC.Server
{
    public interface IPipeCryptor
    {
        void CreatePipeKey();
        byte[] Decrypt(byte[] message);
    }
}
