/*
 * Integer state codes for the service, with Unknown as -1; the upper-case members below are
 * aliases that reuse these same values, not new codes.
 */
namespace AMAP
{
    public enum AmaState : int
    {
        Unknown = -1,

        LoginSuccess = 1,
        LoginError = 2,
        LoggedOff = 3,

        LoggedIn = 4,

        AlreadyPaired = 5,

        CpReady = 6,
        CpUnloaded = 7,

        Disconnect = 153,

        Paired = 66,
        KeepAlive = 8,
        NoKey = 9,

        Stationary = 10,
        Walking = 11,

        // The names the service uses for the states above.
        AMA_STATE_LOGIN_SUCCESS = LoginSuccess,
        AMA_STATE_LOGIN_FAILED = LoginError,
        AMA_STATE_LOGGED_IN = LoggedIn,
        AMA_STATE_PAIRED_WITH_ANOTHER_DEVICE = AlreadyPaired,
        AMA_STATE_CP_READY = CpReady,
        AMA_STATE_CP_NOT_READY = CpUnloaded,
        AMA_STATE_CONNECTED = Paired,
        AMA_STATE_DISCONNECTED_BY_SERVICE = Disconnect,
        NO_KEY = NoKey,
        WALKING = Walking,
        /// <summary>
        /// WALKING and DEVICE_MOVED both equal 11, so parsing either yields Walking, and converting
        /// 11 back to text may give any of the three names.
        /// </summary>
        DEVICE_MOVED = Walking,
        LOCKED = LoggedOff
    }
}
