namespace SOLRILIO.WEBAPI.HostService
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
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
            this.SOLRILIOWEBAPIHostServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.SOLRILIOWEBAPIHostServiceServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // SOLRILIOWEBAPIHostServiceProcessInstaller
            // 
            this.SOLRILIOWEBAPIHostServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.SOLRILIOWEBAPIHostServiceProcessInstaller.Password = null;
            this.SOLRILIOWEBAPIHostServiceProcessInstaller.Username = null;
            // 
            // SOLRILIOWEBAPIHostServiceServiceInstaller
            // 
            this.SOLRILIOWEBAPIHostServiceServiceInstaller.Description = "TelsaLio Powder (PinPad)";
            this.SOLRILIOWEBAPIHostServiceServiceInstaller.DisplayName = "TelsaLio Powder (PinPad)";
            this.SOLRILIOWEBAPIHostServiceServiceInstaller.ServiceName = "SOLRILIOWEBAPIHostService";
            this.SOLRILIOWEBAPIHostServiceServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.SOLRILIOWEBAPIHostServiceProcessInstaller,
            this.SOLRILIOWEBAPIHostServiceServiceInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller SOLRILIOWEBAPIHostServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller SOLRILIOWEBAPIHostServiceServiceInstaller;
    }
}
