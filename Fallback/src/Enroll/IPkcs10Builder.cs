/*
 * Declares building PKCS#10 request bytes from identity values, an OTP and key-protection bytes.
 */
namespace Fallback.Enroll
{
    public interface IPkcs10Builder
    {
        byte[] BuildPkcs10(string commonname, string upn, string otp, byte[] keyProtectionOtp);
    }
}
