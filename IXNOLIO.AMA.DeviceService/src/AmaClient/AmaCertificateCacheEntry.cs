namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    /// <summary>
    /// A certificate of the phone as the service keeps it.
    /// </summary>
    public class AmaCertificateCacheEntry
    {
        public byte[] Certificate { get; set; }

        /// <summary>
        /// True when the phone made the key itself, false for an imported certificate.
        /// </summary>
        public bool IsAmaCert { get; set; }

        public byte? KeySpec { get; set; }
    }
}
