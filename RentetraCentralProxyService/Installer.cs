/*
 * Registers the Windows service as Rentetra Proxy Server, running under the LocalSystem account.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Rentetra.CentralProxyService
{
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private ServiceProcessInstaller SPI;
        private ServiceInstaller SI;
        public Installer()
        {
            SPI = new ServiceProcessInstaller();
            SPI.Account = ServiceAccount.LocalSystem;
            SI = new ServiceInstaller();
            SI.ServiceName = "Rentetra Proxy Server";
  
            // Adding both to Installers makes installation apply the account settings and the
            // service entry as one step.
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {SPI, SI});
        }

    }
}
