/*
 * Installation tools find this installer through RunInstaller(true). It registers the service to
 * run as LocalSystem and start automatically under the same name the service class sets.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IntegrateEmisWebService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void serviceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();
            // serviceProcessInstaller1
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Username = null;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.AfterInstall += new InstallEventHandler(serviceProcessInstaller_AfterInstall);
            // serviceInstaller
            serviceInstaller.Description = @"Mivabex EMIS Web Integration tool";
            serviceInstaller.DisplayName = @"Mivabex Integrate :: EMIS Web";
            serviceInstaller.ServiceName = @"IntegrateEmisWebService";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.AfterInstall += new InstallEventHandler(serviceInstaller_AfterInstall);
            // ProjectInstaller
            Installers.AddRange(new Installer[] {serviceProcessInstaller1, serviceInstaller});
        }
    }
}
