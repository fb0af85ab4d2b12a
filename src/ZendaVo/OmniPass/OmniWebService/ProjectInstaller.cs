/*
 * Registers the service with the installer framework. RunInstaller(true) lets installer tools find
 * this class. The constructor fills Installers with two entries: a process installer running under
 * LocalSystem, and a service installer for the service named OmniWebService, set to start
 * automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;

using System.Reflection;                           // Assembly
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;           // FileSystemRights


namespace ZendaVo.OmniPass.OmniWebService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Private Fields

        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller webServiceHostProcessInstaller;
        private System.ServiceProcess.ServiceInstaller webServiceHostInstaller;


        #endregion


        #region Dispose

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) 
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer Generated Code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.webServiceHostProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.webServiceHostInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // webServiceHostProcessInstaller
            // 
            this.webServiceHostProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.webServiceHostProcessInstaller.Password = null;
            this.webServiceHostProcessInstaller.Username = null;
            // 
            // webServiceHostInstaller
            // 
            this.webServiceHostInstaller.Description = "OmniPass Web Service API";
            this.webServiceHostInstaller.DisplayName = "OmniPass Web Service";
            this.webServiceHostInstaller.ServiceName = "OmniWebService";
            this.webServiceHostInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.webServiceHostProcessInstaller,
            this.webServiceHostInstaller});

        }

        #endregion

        /// <summary>
        /// Builds the installer list when the installer tool creates this class.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
