namespace HDD_Guard_Service {
    partial class ProjectInstaller {
        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur de composants

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent() {
            this.HGProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.HddGuardInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // HGProcessInstaller
            // 
            this.HGProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.HGProcessInstaller.Password = null;
            this.HGProcessInstaller.Username = null;
            // 
            // HddGuardInstaller
            // 
            this.HddGuardInstaller.ServiceName = "HddGuard";
            this.HddGuardInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.HddGuardInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.HddGuardInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.HGProcessInstaller,
            this.HddGuardInstaller});

        }
        #endregion

        private System.ServiceProcess.ServiceProcessInstaller HGProcessInstaller;
        private System.ServiceProcess.ServiceInstaller HddGuardInstaller;
    }
}
