namespace AmaUtils
{
    /// <summary>
    /// Login state of the workstation as the service sees it. The first four values are the ones
    /// AmaClientState restores from the numbers it persisted, so their order must not change.
    /// </summary>
    public enum LoginState
    {
        Disconnected = 0,
        WaitingForAma = 1,
        Online = 2,
        ConnectionLost = 3,
        Undefined,
        LoginProcessRunning,
        LoggedIn,
        NotLoggedIn,
        NOT_LOGGED_IN = NotLoggedIn,
        BleLoginSuccessful,
        NoBleLogin
    }
}
