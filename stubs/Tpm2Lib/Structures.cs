// Stand-in for the TPM 2.0 library Tpm2Lib (package Microsoft.TSS, not served here): the
// constants and structures the product uses, with the TPM 2.0 wire format (big-endian, sized
// buffers) for GetTpmRepresentation and Marshaller.FromTpmRepresentation.
using System;
using System.IO;

namespace Tpm2Lib
{
    /// <summary>
    /// Only the algorithm ids the product uses are listed here, while Tpm2Lib's TpmAlgId names many
    /// more TPM_ALG_ID values.
    /// </summary>
    public enum TpmAlgId : ushort
    {
        Rsa = 0x0001,
        Sha = 0x0004,
        Sha1 = 0x0004,
        Aes = 0x0006,
        Sha256 = 0x000B,
        Sha384 = 0x000C,
        Sha512 = 0x000D,
        Null = 0x0010,
        Ecc = 0x0023,
        Cfb = 0x0043
    }

    /// <summary>
    /// Only some TPMA_OBJECT bits are defined here, while Tpm2Lib's ObjectAttr names the other
    /// attribute bits as well.
    /// </summary>
    [Flags]
    public enum ObjectAttr : uint
    {
        FixedTPM = 0x2,
        FixedParent = 0x10,
        SensitiveDataOrigin = 0x20,
        UserWithAuth = 0x40,
        Restricted = 0x10000,
        Decrypt = 0x20000,
        Sign = 0x40000
    }

    public enum EccCurve : ushort
    {
        NistP256 = 0x0003
    }

    public enum TpmRh : uint
    {
        Owner = 0x40000001
    }

    public enum Su : ushort
    {
        Clear = 0
    }

    /// <summary>
    /// A TPM error, named by its response code (for example TPM_RC_AUTH_FAIL).
    /// </summary>
    public class TpmException : Exception
    {
        public TpmException(string responseCode) : base(responseCode) { }
    }

    /// <summary>
    /// Reads and writes the big-endian TPM wire format.
    /// </summary>
    internal class TpmBuffer
    {
        private readonly MemoryStream stream;

        public TpmBuffer(byte[] data = null)
        {
            stream = data == null ? new MemoryStream() : new MemoryStream(data);
        }

        public void WriteU16(int value) { stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)value); }

        public void WriteU32(uint value) { WriteU16((int)(value >> 16)); WriteU16((int)value); }

        /// <summary>
        /// Writes a sized buffer (TPM2B): two length bytes, then the bytes.
        /// </summary>
        public void Write2B(byte[] value)
        {
            value = value ?? new byte[0];
            WriteU16(value.Length);
            stream.Write(value, 0, value.Length);
        }

        public ushort ReadU16()
        {
            int high = stream.ReadByte(), low = stream.ReadByte();
            if (low < 0)
            {
                throw new TpmException("TPM_RC_INSUFFICIENT");
            }
            return (ushort)((high << 8) | low);
        }

        public uint ReadU32() { return ((uint)ReadU16() << 16) | ReadU16(); }

        public byte[] Read2B()
        {
            var value = new byte[ReadU16()];
            if (stream.Read(value, 0, value.Length) != value.Length)
            {
                throw new TpmException("TPM_RC_INSUFFICIENT");
            }
            return value;
        }

        public byte[] ToArray() { return stream.ToArray(); }
    }

    /// <summary>
    /// A structure that has a TPM wire form.
    /// </summary>
    public abstract class TpmStructureBase
    {
        public byte[] GetTpmRepresentation()
        {
            var buffer = new TpmBuffer();
            ToTpm(buffer);
            return buffer.ToArray();
        }

        internal abstract void ToTpm(TpmBuffer buffer);

        internal abstract void FromTpm(TpmBuffer buffer);
    }

    public static class Marshaller
    {
        public static T FromTpmRepresentation<T>(byte[] bytes) where T : TpmStructureBase, new()
        {
            var structure = new T();
            structure.FromTpm(new TpmBuffer(bytes));
            return structure;
        }
    }

    public interface IPublicParmsUnion { }

    public interface IPublicIdUnion { }

    public interface ISignatureUnion { }

    /// <summary>
    /// TPMT_PUBLIC: the public area of a key, also the template it is created from.
    /// </summary>
    public class TpmPublic : TpmStructureBase
    {
        public TpmAlgId nameAlg;
        public ObjectAttr objectAttributes;
        public byte[] authPolicy;
        public IPublicParmsUnion parameters;
        public IPublicIdUnion unique;

        public TpmPublic() { }

        public TpmPublic(TpmAlgId nameAlg, ObjectAttr objectAttributes, byte[] authPolicy,
            IPublicParmsUnion parameters, IPublicIdUnion unique)
        {
            this.nameAlg = nameAlg;
            this.objectAttributes = objectAttributes;
            this.authPolicy = authPolicy;
            this.parameters = parameters;
            this.unique = unique;
        }

        internal override void ToTpm(TpmBuffer buffer)
        {
            buffer.WriteU16((int)(parameters is RsaParms ? TpmAlgId.Rsa : TpmAlgId.Ecc));
            buffer.WriteU16((int)nameAlg);
            buffer.WriteU32((uint)objectAttributes);
            buffer.Write2B(authPolicy);
            ((TpmStructureBase)parameters).ToTpm(buffer);
            ((TpmStructureBase)unique).ToTpm(buffer);
        }

        internal override void FromTpm(TpmBuffer buffer)
        {
            // This stub reads any type other than RSA as ECC, while Tpm2Lib also reads keyed-hash
            // and symmetric-cipher public areas with their own parameter types.
            bool rsa = (TpmAlgId)buffer.ReadU16() == TpmAlgId.Rsa;
            nameAlg = (TpmAlgId)buffer.ReadU16();
            objectAttributes = (ObjectAttr)buffer.ReadU32();
            authPolicy = buffer.Read2B();
            var parms = rsa ? (TpmStructureBase)new RsaParms() : new EccParms();
            var id = rsa ? (TpmStructureBase)new Tpm2bPublicKeyRsa() : new EccPoint();
            parms.FromTpm(buffer);
            id.FromTpm(buffer);
            parameters = (IPublicParmsUnion)parms;
            unique = (IPublicIdUnion)id;
        }
    }

    /// <summary>
    /// TPM2B_PRIVATE: the sensitive area, encrypted and integrity-protected by the parent key.
    /// </summary>
    public class TpmPrivate : TpmStructureBase
    {
        public byte[] buffer;

        public TpmPrivate() { }

        public TpmPrivate(byte[] buffer) { this.buffer = buffer; }

        internal override void ToTpm(TpmBuffer b) { b.Write2B(buffer); }

        internal override void FromTpm(TpmBuffer b) { buffer = b.Read2B(); }
    }

    public class SymDefObject : TpmStructureBase
    {
        public TpmAlgId Algorithm = TpmAlgId.Null;
        public ushort KeyBits;
        public TpmAlgId Mode;

        public SymDefObject() { }

        public SymDefObject(TpmAlgId algorithm, ushort keyBits, TpmAlgId mode)
        {
            Algorithm = algorithm;
            KeyBits = keyBits;
            Mode = mode;
        }

        internal override void ToTpm(TpmBuffer buffer)
        {
            buffer.WriteU16((int)Algorithm);
            if (Algorithm != TpmAlgId.Null)
            {
                buffer.WriteU16(KeyBits);
                buffer.WriteU16((int)Mode);
            }
        }

        internal override void FromTpm(TpmBuffer buffer)
        {
            Algorithm = (TpmAlgId)buffer.ReadU16();
            if (Algorithm != TpmAlgId.Null)
            {
                KeyBits = buffer.ReadU16();
                Mode = (TpmAlgId)buffer.ReadU16();
            }
        }
    }

    /// <summary>
    /// No signing scheme in the key: the scheme is named on each Sign.
    /// </summary>
    public class NullAsymScheme { }

    public class NullKdfScheme { }

    public class RsaParms : TpmStructureBase, IPublicParmsUnion
    {
        public SymDefObject symmetric = new SymDefObject();
        public ushort keyBits;
        /// <summary>
        /// 0 stands for the default exponent 65537.
        /// </summary>
        public uint exponent;

        public RsaParms() { }

        /// <summary>
        /// The scheme argument is ignored, and ToTpm always writes TPM_ALG_NULL for it, while
        /// Tpm2Lib's RsaParms takes any asymmetric scheme and keeps and marshals it.
        /// </summary>
        public RsaParms(SymDefObject symmetric, NullAsymScheme scheme, ushort keyBits, uint exponent)
        {
            this.symmetric = symmetric;
            this.keyBits = keyBits;
            this.exponent = exponent;
        }

        internal override void ToTpm(TpmBuffer buffer)
        {
            symmetric.ToTpm(buffer);
            buffer.WriteU16((int)TpmAlgId.Null);
            buffer.WriteU16(keyBits);
            buffer.WriteU32(exponent);
        }

        internal override void FromTpm(TpmBuffer buffer)
        {
            symmetric.FromTpm(buffer);
            buffer.ReadU16();
            keyBits = buffer.ReadU16();
            exponent = buffer.ReadU32();
        }
    }

    public class EccParms : TpmStructureBase, IPublicParmsUnion
    {
        public SymDefObject symmetric = new SymDefObject();
        public EccCurve curveID;

        public EccParms() { }

        /// <summary>
        /// The scheme and KDF arguments are ignored, and both are always written as TPM_ALG_NULL,
        /// while Tpm2Lib's EccParms keeps and marshals the schemes it is given.
        /// </summary>
        public EccParms(SymDefObject symmetric, NullAsymScheme scheme, EccCurve curveID, NullKdfScheme kdf)
        {
            this.symmetric = symmetric;
            this.curveID = curveID;
        }

        internal override void ToTpm(TpmBuffer buffer)
        {
            symmetric.ToTpm(buffer);
            buffer.WriteU16((int)TpmAlgId.Null);
            buffer.WriteU16((int)curveID);
            buffer.WriteU16((int)TpmAlgId.Null);
        }

        internal override void FromTpm(TpmBuffer buffer)
        {
            symmetric.FromTpm(buffer);
            buffer.ReadU16();
            curveID = (EccCurve)buffer.ReadU16();
            buffer.ReadU16();
        }
    }

    public class Tpm2bPublicKeyRsa : TpmStructureBase, IPublicIdUnion
    {
        public byte[] buffer;

        public Tpm2bPublicKeyRsa() { }

        public Tpm2bPublicKeyRsa(byte[] buffer) { this.buffer = buffer; }

        internal override void ToTpm(TpmBuffer b) { b.Write2B(buffer); }

        internal override void FromTpm(TpmBuffer b) { buffer = b.Read2B(); }
    }

    public class EccPoint : TpmStructureBase, IPublicIdUnion
    {
        public byte[] x;
        public byte[] y;

        public EccPoint() { }

        public EccPoint(byte[] x, byte[] y)
        {
            this.x = x;
            this.y = y;
        }

        internal override void ToTpm(TpmBuffer buffer)
        {
            buffer.Write2B(x);
            buffer.Write2B(y);
        }

        internal override void FromTpm(TpmBuffer buffer)
        {
            x = buffer.Read2B();
            y = buffer.Read2B();
        }
    }

    /// <summary>
    /// The auth value and the data of a key to be created.
    /// </summary>
    public class SensitiveCreate
    {
        public byte[] userAuth;
        public byte[] data;

        public SensitiveCreate(byte[] userAuth, byte[] data)
        {
            this.userAuth = userAuth;
            this.data = data;
        }
    }

    /// <summary>
    /// PcrSelection, CreationData, TkCreation and TkHashcheck have no fields in this stub, while in
    /// Tpm2Lib they carry the PCR selection, the creation data and the ticket contents.
    /// </summary>
    public class PcrSelection { }

    public class CreationData { }

    public class TkCreation { }

    public class TkHashcheck { }

    public static class TpmHashCheck
    {
        /// <summary>
        /// The empty ticket, accepted by keys that are not restricted.
        /// </summary>
        public static TkHashcheck Null() { return new TkHashcheck(); }
    }

    public class SchemeRsassa
    {
        public TpmAlgId hashAlg;

        public SchemeRsassa(TpmAlgId hashAlg) { this.hashAlg = hashAlg; }
    }

    public class SignatureRsassa : ISignatureUnion
    {
        public TpmAlgId hash;
        public byte[] sig;

        public SignatureRsassa(TpmAlgId hash, byte[] sig)
        {
            this.hash = hash;
            this.sig = sig;
        }
    }
}
