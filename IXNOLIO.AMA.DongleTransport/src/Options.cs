namespace IXNOLIO.AMA.DongleTransport
{
    class Options
    {
        // iOs timeout lost of advert in background
        public const int TIMEOUT_IOS_BACKGROUND = 4; // 4 sec
        public const bool RESTART_SERVICE = false;
    }
}
