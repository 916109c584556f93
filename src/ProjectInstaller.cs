/*
 * Registers a Windows service named PriviTro that runs as LocalSystem and starts automatically.
 * The RunInstaller attribute lets install tooling find this class, which then runs the process and
 * service installers added to Installers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PriviTro
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller QueueControllerProcessInstaller;
        private ServiceInstaller QueueControllerInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // The null check stops Dispose from throwing when no component container was created.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.QueueControllerProcessInstaller = new ServiceProcessInstaller();
            this.QueueControllerInstaller = new ServiceInstaller();
            // 
            // QueueControllerProcessInstaller
            // 
            this.QueueControllerProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.QueueControllerProcessInstaller.Password = null;
            this.QueueControllerProcessInstaller.Username = null;
            // 
            // QueueControllerInstaller
            // 
            this.QueueControllerInstaller.Description = "valdaNo Call Queue Controller for VelvodexWare";
            this.QueueControllerInstaller.DisplayName = "valdaNo Call Queue Controller for VelvodexWare";
            this.QueueControllerInstaller.ServiceName = "PriviTro";
            this.QueueControllerInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
                this.QueueControllerProcessInstaller,
                this.QueueControllerInstaller});
        }
    }
}
