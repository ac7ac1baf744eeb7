/*
 * Registers the service with installer tools: it runs as LocalSystem and starts automatically, its
 * names come from Branding, and it declares a dependency on TermService, so Windows starts that
 * service first and will not start this one without it.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using IXNOLIO.AMA.DeviceService.Properties;

namespace IXNOLIO.AMA.DeviceService.Utils
{
    [RunInstaller(true)]
    public class IxnolioServiceInstaller : Installer
    {
        private const string SERVICE_NAME = "IXNOLIO-BLEService";

        public IxnolioServiceInstaller()
        {
            var serviceProcessInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceInstaller.DisplayName = Branding.ServiceDisplayName;
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = Branding.ServiceName;
            serviceInstaller.ServicesDependedOn = new[] { "TermService" };

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }

    }
}
