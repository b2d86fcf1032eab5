using System.ComponentModel;

namespace ZenreRo
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller Hl7ProcessInstaller;
        private System.ServiceProcess.ServiceInstaller Hl7ServiceInstaller;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Hl7ProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.Hl7ServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // Hl7ProcessInstaller
            // 
            this.Hl7ProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.Hl7ProcessInstaller.Password = null;
            this.Hl7ProcessInstaller.Username = null;
            // 
            // Hl7ServiceInstaller
            // 
            this.Hl7ServiceInstaller.ServiceName = "ZenreRo";
            this.Hl7ServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.Hl7ProcessInstaller,
            this.Hl7ServiceInstaller});

        }
        #endregion
    }
}
