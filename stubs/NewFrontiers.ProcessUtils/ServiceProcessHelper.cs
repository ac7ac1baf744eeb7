// Stand-in for the maker's NewFrontiers.ProcessUtils library (no registry serves it): only the
// members the product calls, done with plain .NET. Here the service runs as the logged-on user, so
// "the current user" is the process's own identity.
using System;
using System.Diagnostics;
using System.Security.Principal;
using NLog;

namespace NewFrontiers.ProcessUtils
{
    /// <summary>
    /// Lets a service act as the user who is logged on at the machine.
    /// </summary>
    public interface IServiceProcessHelper
    {
        /// <summary>
        /// Makes the calling thread act as the logged-on user until ReleaseImpersonation.
        /// </summary>
        void ImpersonateCurrentUser();

        /// <summary>
        /// Ends the impersonation; false when none was active.
        /// </summary>
        bool ReleaseImpersonation();
    }

    /// <summary>
    /// Impersonates the logged-on user, which here is the identity the process runs under.
    /// </summary>
    public class ServiceProcessHelper : IServiceProcessHelper
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private WindowsImpersonationContext impersonation;

        public void ImpersonateCurrentUser()
        {
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            Log.Debug("Impersonating " + user.Name);
            impersonation = user.Impersonate();
        }

        public bool ReleaseImpersonation()
        {
            if (impersonation == null)
            {
                return false;
            }

            impersonation.Undo();
            impersonation = null;
            return true;
        }

        /// <summary>
        /// Starts a program in the user's session; without an application the first word of the
        /// command line names it. False when it cannot be started.
        /// </summary>
        public bool CreateProcessAsCurrentUser(string application, string commandLine)
        {
            string arguments = commandLine;
            if (application == null)
            {
                string[] parts = commandLine.Split(new[] { ' ' }, 2);
                application = parts[0];
                arguments = parts.Length > 1 ? parts[1] : string.Empty;
            }

            try
            {
                Process.Start(application, arguments);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn($"Could not start '{application}': {e.Message}");
                return false;
            }
        }

        public string GetCurrentUserProfileDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
    }
}
