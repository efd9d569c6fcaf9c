/*
 * An installer found by the install tooling through RunInstaller. The designer part registers
 * HddGuard to run as LocalSystem with automatic start, and AfterInstall starts the service at
 * once.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace HDD_Guard_Service {
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer {
        public ProjectInstaller() {
            InitializeComponent();
        }
        /// <summary>
        /// Start asks the service control manager to start the service and does not wait for it to
        /// reach the Running state.
        /// </summary>
        private void HddGuardInstaller_AfterInstall(object sender, InstallEventArgs e) {
            using (ServiceController Controller = new ServiceController(HddGuardInstaller.ServiceName)) {
                Controller.Start();
            }
        }
    }
}
