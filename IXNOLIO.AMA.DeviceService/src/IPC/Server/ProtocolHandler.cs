namespace IXNOLIO.AMA.DeviceService.IPC.Server
{
    /// <summary>
    /// Commands of the credential provider, the first byte of its message on the login pipe.
    /// </summary>
    internal static class ProtocolHandler
    {
        public const byte AUTHENTICATION_FINISHED = 0x01;
        public const byte AUTHENTICATION_FINISHED_FAILURE = 0x02;
        public const byte LOGON_WITHOUT_PAIRING_FAILED = 0x03;
        public const byte CP_STATE_READY = 0x10;
        public const byte CP_STATE_NOTREADY = 0x11;
        public const byte CP_DISCONNECT_REQUEST = 0x12;
        public const byte CP_RESET = 0x13;
        public const byte CP_STATE_AUTHENTICATING = 0x14;
    }
}
