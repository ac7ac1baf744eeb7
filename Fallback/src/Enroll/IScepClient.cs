namespace Fallback.Enroll
{
    public interface IScepClient
    {
        /// <summary>
        /// Takes an already built PKCS#10 request and returns the issued certificate's bytes (DER).
        /// </summary>
        byte[] CreateAndSubmitCsrFromPkcs10(string certAuthorityUrl, byte[] pkcs10);
    }
}
