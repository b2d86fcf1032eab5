namespace RensaNex
{
    partial class ProjectInstaller
    {
        private System.ComponentModel.IContainer components;

        private System.ServiceProcess.ServiceProcessInstaller OutMessageProcessInstaller;
        private System.ServiceProcess.ServiceInstaller OutMessageServiceInstaller;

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
            this.OutMessageProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.OutMessageServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // OutMessageProcessInstaller
            // 
            this.OutMessageProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.OutMessageProcessInstaller.Password = null;
            this.OutMessageProcessInstaller.Username = null;
            // 
            // OutMessageServiceInstaller
            // 
            this.OutMessageServiceInstaller.ServiceName = "OutMessageProcessorService";
            this.OutMessageServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.OutMessageProcessInstaller,
            this.OutMessageServiceInstaller});
        }
    }
}
