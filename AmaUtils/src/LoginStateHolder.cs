namespace AmaUtils
{
    /// <summary>
    /// Process-wide login state shared by the service and the transports.
    /// </summary>
    public static class LoginStateHolder
    {
        public static LoginState State { get; set; } = LoginState.Undefined;

        /// <summary>
        /// True after a phone login or when the session was unlocked or logged on.
        /// </summary>
        public static bool LoggedIn()
        {
            return State == LoginState.LoggedIn || State == LoginState.BleLoginSuccessful;
        }

        /// <summary>
        /// True while a login handed to the credential provider is running.
        /// </summary>
        public static bool LoginIn()
        {
            return State == LoginState.LoginProcessRunning;
        }
    }
}
