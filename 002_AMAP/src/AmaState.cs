namespace AMAP
{
    /// <summary>
    /// Values are not in numeric order; Disconnect is 153 and Paired is 66.
    /// </summary>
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
        Walking = 11
        
    }
}
