namespace Fallback.Enroll
{
    public interface IScepClient
    {
        /// <summary>
        /// Takes an already built PKCS#10 request and returns the authority's raw response bytes.
        /// </summary>
        byte[] CreateAndSubmitCsrFromPkcs10(string certAuthorityUrl, byte[] pkcs10);
    }
}
