/*
 * Builds one unmanaged block holding a Kerberos certificate-logon message for a logon through a
 * key storage provider. The block holds a KERB_CERTIFICATE_LOGON header, then domain, UPN and PIN
 * as UTF-16 text, then a KERB_SMARTCARD_KSP_INFO header followed by the card, reader, container
 * and provider names. The constructor computes offsets and the total Length first, then allocates
 * and zeroes the block and copies each piece into place. Callers read KerbInteractiveLogonPtr and
 * Length, and must Dispose to free both allocations.
 */
using System;
using System.Runtime.InteropServices;

namespace Fallback.Logon
{
    internal class KerberosAuthenticationPackage : IDisposable
    {
        private const int SIZE_OF_W_CHAR = 2;

        private const string KSP_NAME = "IXNOLIO Fallback Key Storage Provider";
        private const string CARD_NAME = "";
        private const string READER_NAME = "";

        private const uint CERT_NCRYPT_KEY_SPEC = 0xFFFFFFFF;

        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms721572(v=vs.85).aspx
        private const int NULLBYTE_PLACEHOLDER = 1; // number of nullbytes that count as placeholder - needed to be interpreted correctly by Windows


        private const int KERB_CERTIFICATE_LOGON_TYPE = 13;

        /// <summary>
        /// Byte offsets from the start of the main block; kspDataOffset is later moved past the KSP
        /// info header so that the name strings land after it.
        /// </summary>
        private int domainNameOffset;
        private int upnOffset;
        private int pinOffset;
        private int kspDataOffset;
        private IntPtr kspDataPointer;
        
        // https://stackoverflow.com/a/67955777
        public KerberosAuthenticationPackage(string upn, string domain, string pin)
        {
            CheckForNull(upn, domain, pin);
            var upnLength = upn.Length;
            var domainLength = domain.Length;
            var pinLength = pin.Length;
            // The container name is a fixed prefix plus the part of the UPN before the first '@',
            // or the whole UPN if it has no '@'.
            var containerName = $"IXNOLIO/{upn.Split(new[] { '@' })[0]}";

            // Offsets and Length must be set before CreatePointerForOS, which allocates exactly
            // Length bytes.
            CalculateOffsets(domainLength, upnLength, pinLength);

            var kspDataLength = CalculateKspDataLength(containerName);
            CalculateOverallLength(upnLength, domainLength, pinLength, kspDataLength);

            CreatePointerForOS();

            OSCalls.UNICODE_STRING domainName = new OSCalls.UNICODE_STRING(domain, domainNameOffset);
            OSCalls.UNICODE_STRING userName = new OSCalls.UNICODE_STRING(upn, upnOffset);
            OSCalls.UNICODE_STRING password = new OSCalls.UNICODE_STRING(pin, pinOffset);

            try
            {
                OSCalls.KERB_CERTIFICATE_LOGON kerbCertificateLogon = new OSCalls.KERB_CERTIFICATE_LOGON()
                {
                    MessageType = KERB_CERTIFICATE_LOGON_TYPE,
                    Flags = 0,
                    DomainName = domainName,
                    UserName = userName,
                    Pin = password,
                    KspDataOffset = (IntPtr)kspDataOffset,
                    KspDataLength = (uint)kspDataLength
                };

                // Marshal.Copy writes two bytes per char and only the string's own characters, so
                // each terminator is the zeroed placeholder slot. Example: domain "D", UPN "a@b"
                // and PIN "1234" give offsets S, S+4 and S+12, with KSP data at S+22, where S is
                // the logon header size.
                Marshal.Copy(upn.ToCharArray(), 0, KerbInteractiveLogonPtr + upnOffset, upnLength);
                Marshal.Copy(domain.ToCharArray(), 0, KerbInteractiveLogonPtr + domainNameOffset, domainLength);
                Marshal.Copy(pin.ToCharArray(), 0, KerbInteractiveLogonPtr + pinOffset, pinLength);


                // These name offsets count characters from the end of this header. The empty card
                // name is only a terminator at 0, so the reader name starts at 1 and the container
                // name at 2, and the provider name follows the container name and its terminator.
                OSCalls.KERB_SMARTCARD_KSP_INFO kerbSmartcardKspInfo = new OSCalls.KERB_SMARTCARD_KSP_INFO
                {
                    KspInfoLen = (uint)kspDataLength,
                    MessageType = 1,
                    KeySpec = CERT_NCRYPT_KEY_SPEC,
                    CardNameOffset = 0,
                    ReaderNameOffset = (uint)CARD_NAME.Length + NULLBYTE_PLACEHOLDER
                };
                kerbSmartcardKspInfo.ContainerNameOffset = kerbSmartcardKspInfo.ReaderNameOffset + (uint)READER_NAME.Length + NULLBYTE_PLACEHOLDER;
                kerbSmartcardKspInfo.KSPNameOffset = kerbSmartcardKspInfo.ContainerNameOffset + (uint)containerName.Length + NULLBYTE_PLACEHOLDER;

                kspDataPointer = CreateKspDataPointer(kerbSmartcardKspInfo, kspDataLength);
                // The KSP header is staged in its own block and then copied into the main block at
                // the KSP data offset.
                OSCalls.CopyMemory(KerbInteractiveLogonPtr + kspDataOffset, kspDataPointer, (uint)kspDataLength);
                // After this step the name copies are relative to the name area, and their
                // character offsets are doubled into bytes.
                kspDataOffset += Marshal.SizeOf(typeof(OSCalls.KERB_SMARTCARD_KSP_INFO));

                Marshal.Copy(containerName.ToCharArray(), 0, KerbInteractiveLogonPtr + kspDataOffset + (int)kerbSmartcardKspInfo.ContainerNameOffset * SIZE_OF_W_CHAR, containerName.Length);
                Marshal.Copy(KSP_NAME.ToCharArray(), 0, KerbInteractiveLogonPtr + kspDataOffset + (int)kerbSmartcardKspInfo.KSPNameOffset * SIZE_OF_W_CHAR, KSP_NAME.Length);

                // The logon header is written last, at the start of the block; false, because the
                // block was just zeroed and holds nothing to release.
                Marshal.StructureToPtr<OSCalls.KERB_CERTIFICATE_LOGON>(kerbCertificateLogon, KerbInteractiveLogonPtr, false);

            }
            catch
            {
                // Frees whatever was allocated before rethrowing, because the caller never
                // receives an instance it could dispose.
                Dispose(true);
                throw;
            }



        }

        ~KerberosAuthenticationPackage()
        {
            Dispose(false);
        }

        public IntPtr KerbInteractiveLogonPtr { get; private set; }
        public int Length { get; set; }
        public void Dispose()
        {
            Dispose(true);
        }
        
        private IntPtr CreateKspDataPointer(OSCalls.KERB_SMARTCARD_KSP_INFO kerbSmartcardKspInfo, int kspDataLength)
        {
            // Allocates the full KSP data length rather than only the header size, and zero-fills
            // it before the header is written.
            kspDataPointer = Marshal.AllocHGlobal(kspDataLength);
            OSCalls.FillMemory(kspDataPointer, (uint)kspDataLength, 0);
            Marshal.StructureToPtr(kerbSmartcardKspInfo, kspDataPointer, false);
            return kspDataPointer;
        }

        private void CheckForNull(string upn, string domain, string pin)
        {
            if (upn == null)
            {
                throw new ArgumentNullException(nameof(upn));
            }

            if (domain == null)
            {
                throw new ArgumentNullException(nameof(domain));
            }
            if (pin == null)
            {
                throw new ArgumentNullException(nameof(pin));
            }
        }
        private void CreatePointerForOS()
        {
            // The whole block is zeroed because the terminator slots are never written explicitly.
            KerbInteractiveLogonPtr = Marshal.AllocHGlobal(Length);
            OSCalls.FillMemory(KerbInteractiveLogonPtr, (uint)Length, 0);

            if (KerbInteractiveLogonPtr == IntPtr.Zero)
            {
                throw new OutOfMemoryException("Could not allocate memory for KERB_CERTIFICATE_LOGON structure");
            }
        }
        private int CalculateKspDataLength(string keyName)
        {
            // Header size plus each of the four names in UTF-16 with one terminator; each of the
            // two empty names costs two bytes.
            return Marshal.SizeOf(typeof(OSCalls.KERB_SMARTCARD_KSP_INFO)) +
                SIZE_OF_W_CHAR * (CARD_NAME.Length + NULLBYTE_PLACEHOLDER) +
                SIZE_OF_W_CHAR * (KSP_NAME.Length + NULLBYTE_PLACEHOLDER) +
                SIZE_OF_W_CHAR * (keyName.Length + NULLBYTE_PLACEHOLDER) +
                SIZE_OF_W_CHAR * (READER_NAME.Length + NULLBYTE_PLACEHOLDER);
        }

        private void CalculateOverallLength(int upnLength, int domainLength, int pinLength, int kspDataLength)
        {
            // Counts the characters of the three strings plus one terminator each, converts them
            // to bytes, and adds the logon header and KSP data sizes.
            int combinedLength = upnLength + NULLBYTE_PLACEHOLDER + domainLength + NULLBYTE_PLACEHOLDER + pinLength + NULLBYTE_PLACEHOLDER;
            Length = Marshal.SizeOf(typeof(OSCalls.KERB_CERTIFICATE_LOGON)) + SIZE_OF_W_CHAR * combinedLength + kspDataLength;
        }
        private void CalculateOffsets(int domainLength, int upnLength, int pinLength)
        {
            domainNameOffset = Marshal.SizeOf(typeof(OSCalls.KERB_CERTIFICATE_LOGON));
            upnOffset = domainNameOffset + (domainLength + NULLBYTE_PLACEHOLDER) * SIZE_OF_W_CHAR;
            pinOffset = upnOffset + (upnLength + NULLBYTE_PLACEHOLDER) * SIZE_OF_W_CHAR;
            kspDataOffset = pinOffset + (pinLength + NULLBYTE_PLACEHOLDER) * SIZE_OF_W_CHAR;
        }
        private void Dispose(bool disposing)
        {
            // Both blocks are freed only while the main pointer is set, and zeroing it makes any
            // later call do nothing.
            if (KerbInteractiveLogonPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(KerbInteractiveLogonPtr);
                KerbInteractiveLogonPtr = IntPtr.Zero;
                Marshal.FreeHGlobal(kspDataPointer);
                kspDataPointer = IntPtr.Zero;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
