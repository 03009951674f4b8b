/*
 * Runs a CentralProxyMainService as a Windows service, creating it when the service starts and
 * disposing it when it stops.
 */
using System.ServiceProcess;
using SeldaLix;

namespace Rentetra.CentralProxyService
{
    public partial class CentralProxyService : ServiceBase
    {
        private CentralProxyMainService centralProxiesPool;

        public CentralProxyService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            centralProxiesPool = new CentralProxyMainService();
        }

        protected override void OnStop()
        {
            // Relies on OnStart having run first, since the field is null until then.
            centralProxiesPool.Dispose();
        }

    }
}
