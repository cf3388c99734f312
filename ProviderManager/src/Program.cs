using System;
using System.Threading;

namespace ProviderManager
{
    static class Program
    {
        /// <summary>
        /// Provisions the payment applet and then the enclave against the backend, and serves the
        /// secure payment endpoints over ITA until Ctrl+C.
        /// </summary>
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            BelririxBcaProvisioner enclaveProvisioner = new BelririxBcaProvisioner(Provisioner.Provisioner.BackendServer);
            BelririxAppletProvisioner appletProvisioner = new BelririxAppletProvisioner(Provisioner.Provisioner.BackendServer);
            // The handler answers the Mediator's events, which keep it alive.
            new BelriRixRequestHandler(appletProvisioner, enclaveProvisioner);

            appletProvisioner.Initialize(enclaveProvisioner);
            Mediator.GetInstance().ConnectWithITA();

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            Mediator.GetInstance().DisconnectITA();
        }
    }
}
