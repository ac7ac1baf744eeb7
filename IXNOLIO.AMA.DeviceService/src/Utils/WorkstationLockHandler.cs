using NewFrontiers.ProcessUtils;
using NLog;

namespace IXNOLIO.AMA.DeviceService.Utils
{
    /// <summary>
    /// Locks the session of the logged-on user. The service runs in session 0, where
    /// LockWorkStation has no effect, so the lock runs as a process of that user.
    /// </summary>
    internal class WorkstationLockHandler : IWorkstationLockHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly WorkstationLockHandler Instance = new WorkstationLockHandler();

        public static IWorkstationLockHandler GetInstance()
        {
            return Instance;
        }

        public void LockWorkStation()
        {
            Log.Info("Locking the workstation.");
            new ServiceProcessHelper().CreateProcessAsCurrentUser(null, "rundll32.exe user32.dll,LockWorkStation");
        }
    }
}
