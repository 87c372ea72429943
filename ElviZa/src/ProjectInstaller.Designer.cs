using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ElviZa
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Component Designer generated code
 
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
 
        private ServiceProcessInstaller elviZaProcessInstaller;
        private ServiceInstaller elviZaInstaller;


        #endregion
        public ProjectInstaller()
        {
            InitializeComponent();
        }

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

        private void InitializeComponent()
        {
            elviZaProcessInstaller = new ServiceProcessInstaller();
            elviZaInstaller = new ServiceInstaller();
            
            //ElviZa installer setup
            this.elviZaProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.elviZaProcessInstaller.Password = null;
            this.elviZaProcessInstaller.Username = null;
            this.elviZaInstaller.DisplayName = "ElviZa";
            this.elviZaInstaller.ServiceName = "ElviZa";
            this.elviZaInstaller.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] { this.elviZaProcessInstaller, this.elviZaInstaller });

        }

    }
}
