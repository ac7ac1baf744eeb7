namespace IXNOLIO.AMA.NativeTransport
{
    internal class Options
    {
        public const bool USE_SCAN_ENHANCER = false;
        public const bool RESTART_SERVICE = false;

        /// <summary>
        /// Seconds, by the same convention as the no-advertisement timeout.
        /// </summary>
        public const int TIMEOUT_IOS_BACKGROUND = 4;

        /// <summary>
        /// Seconds; the constructor multiplies this by 1000 for the timer.
        /// </summary>
        public const int TIMEOUT_NO_ADVERTISEMENTS = 40;

        /// <summary>
        /// Compared directly against the RSSI in dBm; weaker signals are dropped.
        /// </summary>
        public const int SIGNAL_THRESHOLD = -90;
    }
}
