namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    /// <summary>
    /// What the service knows of the phone's virtual card; the cache version changes whenever the
    /// phone's certificates change.
    /// </summary>
    public class CardInfo
    {
        private byte[] cacheVersion = new byte[0];

        public byte[] CacheVersion
        {
            get => cacheVersion;
            set => cacheVersion = value ?? new byte[0];
        }
    }
}
