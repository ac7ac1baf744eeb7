namespace IXNOLIO.AMA.DeviceService.IPC.Client
{
    /// <summary>
    /// Hands out the clients for the pipes other programs serve (credential provider, smart card
    /// reader, tray program).
    /// </summary>
    public class PipeClientFactory : IPipeClientFactory
    {
        private static readonly PipeClientFactory Instance = new PipeClientFactory();

        public static PipeClientFactory GetInstance()
        {
            return Instance;
        }

        public IPipeClient GetClientForPipe(string pipeName)
        {
            return new PipeClient(pipeName);
        }
    }
}
