/*
 * Shows and later closes an authentication-required message box, which runs as a separate
 * UserNotifications.exe process in the current user's session. Show remembers the id it was given
 * and starts the process only if none is running; Hide acts only for that same id, and asks the
 * window to close by sending the ASCII text close over the AmaUserNotificationPipe pipe.
 */
using NLog;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using IXNOLIO.AMA.DeviceService.IPC.Client;
using NewFrontiers.ProcessUtils;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    class UserNotificationHelper
    {
        static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        const string NotificationExe = "UserNotifications";
        private int authenticationRequiredId;


        public void ShowAuthenticationRequiredMessage(int id)
        {
            // The id is stored even when a window is already open, so a later Hide with this id
            // closes that window.
            this.authenticationRequiredId = id;
            if (!IsNotificationProcessRunning())
            {
                string commandLine = NotificationExe + ".exe messagebox \"" + Texte.AuthenticationRequired() + "\"";
                Log.Debug("starting notification process");
                new ServiceProcessHelper().CreateProcessAsCurrentUser(null, commandLine);
            }
        }

        public void HideAuthenticationRequiredMessage(int id)
        {
            if (id == authenticationRequiredId && IsNotificationProcessRunning())
            {
                Log.Debug("closing notification window");
                var client = PipeClientFactory.GetInstance().GetClientForPipe("AmaUserNotificationPipe");
                if (client.IsAvailable())
                {
                    // The send is not awaited, so Hide returns before delivery and ignores the
                    // result.
                    client.SendAsync(Encoding.ASCII.GetBytes("close"));
                }
            }
        }

        private bool IsNotificationProcessRunning()
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    // Matches by substring, so any process whose name contains UserNotifications
                    // counts as running.
                    if (process.ProcessName.Contains(NotificationExe))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
