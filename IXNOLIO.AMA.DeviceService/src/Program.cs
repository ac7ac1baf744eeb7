using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using NLog;
using System.Runtime.InteropServices;

// used to configure authentication of inter-process communications
public enum RpcAuthnLevel
{
    /// <summary>
    /// Values mirror the COM RPC authentication levels 0–6 and are passed to native code as
    /// integers, so their order must not change.
    /// </summary>
    Default = 0,
    None,
    Connect,
    Call,
    Pkt,
    PktIntegrity,
    PktPrivacy,
}

/// <summary>
/// Values mirror the COM impersonation levels 0–4.
/// </summary>
public enum RpcImpLevel
{
    Default = 0,
    Anonymous,
    Identify,
    Impersonate,
    Delegate
}

/// <summary>
/// Values mirror the COM EOAC capability flags and can be combined bitwise.
/// </summary>
[Flags]
public enum EoAuthnCap
{
    None = 0x00,
    MutualAuth = 0x01,
    StaticCloaking = 0x20,
    DynamicCloaking = 0x40,
    AnyAuthority = 0x80,
    MakeFullSIC = 0x100,
    Default = 0x800,
    SecureRefs = 0x2,
    AccessControl = 0x4,
    AppID = 0x8,
    Dynamic = 0x10,
    RequireFullSIC = 0x200,
    AutoImpersonate = 0x400,
    NoCustomMarshal = 0x2000,
    DisableAAA = 0x1000
}


namespace IXNOLIO.AMA.DeviceService
{
    /// <summary>
    /// Provides a serviceable method of starting / installing the service 
    /// </summary>
    internal class Program
    {
        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(IntPtr voidPointer, int authSvc, IntPtr asAuthSvc, IntPtr reserved1, RpcAuthnLevel level, RpcImpLevel impers, IntPtr authList, EoAuthnCap capabilities, IntPtr reserved3);


        /// <summary>
        /// Given command line arguments, it will either attemp to install, uninstall or run the service
        /// <para>Please note that we we run as a service, the 'working directory' will be %WINDIR%\system32 </para>
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // COM security is process-wide and must be set before the process marshals any COM
            // interface; a later call fails with RPC_E_TOO_LATE.
            // call the function as early as possible (highly recommended by Microsoft)
            int result = CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, RpcAuthnLevel.Pkt, RpcImpLevel.Impersonate, IntPtr.Zero, EoAuthnCap.None, IntPtr.Zero);
            
            // The result is an HRESULT (0 means S_OK). It is only logged, and startup continues
            // either way.
            EventLog.WriteEntry("AirID VIRTUAL BLEService", "Result from CoInitializeSecurity: " + result, EventLogEntryType.Information);


            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

            // Both values are set before any service object is created.
            LogManager.Configuration.Variables["LogDir"] = "AirID VIRTUAL";
            AMAP.Security.KeyStore.IxnolioRegistrySubKey = @"SOFTWARE\AirID VIRTUAL";


            // No arguments means the service control manager is starting the process.
            if (args.Length == 0)
            {
                EventLog.WriteEntry("AirID VIRTUAL BLEService", "Running service.");
                ServiceBase.Run(new ServiceBase[] { new BleService() });
        
                return;
            }

            // More than one argument falls through, and Main returns without doing anything.
            if (args.Length == 1)
            {
                switch (args[0])
                {
                    case "install":
                        EventLog.WriteEntry("AirID VIRTUAL BLEService", "starting install", EventLogEntryType.Information);
                        ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });
                        EventLog.WriteEntry("AirID VIRTUAL BLEService", "install complete", EventLogEntryType.Information);
                        return;
                    case "uninstall":
                        EventLog.WriteEntry("AirID VIRTUAL BLEService", "starting uninstall", EventLogEntryType.Information);
                        ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location });
                        EventLog.WriteEntry("AirID VIRTUAL BLEService", "uninstall complete", EventLogEntryType.Information);
                        return;
                    // Runs the service in a console until Enter is pressed. OnStop is not called
                    // on exit.
                    case "debug":
                        var service = new BleService();
                        service.Start(args);
                        Console.ReadLine();
                        return;
                    default:
                        // This exception goes unhandled and reaches
                        // CurrentDomainUnhandledException.
                        throw new ArgumentException("Unknown command line argument: " + args[0], nameof(args));
                }
            }
        }

        private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Message, stack trace and inner message are joined without separators.
            var message = ((Exception)e.ExceptionObject).Message + ((Exception)e.ExceptionObject).StackTrace + ((Exception)e.ExceptionObject)?.InnerException?.Message;
            EventLog.WriteEntry("AirID VIRTUAL BLEService", message, EventLogEntryType.Error);
        }
    }
}
