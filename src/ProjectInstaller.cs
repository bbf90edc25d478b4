/*
 * Installs this program as a Windows service. The constructor reads the service name from the
 * assembly's configuration file and configures a delayed automatic start under the LocalSystem
 * account. After installation the service is started right away.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

using System.Configuration;

namespace DalvaTix
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Methods

        ServiceProcessInstaller procesServiceInstaller = new ServiceProcessInstaller();
        ServiceInstaller serviceInstaller = new ServiceInstaller();
        /// <summary>
        /// Default name, overwritten in the constructor by GetServiceName.
        /// </summary>
        string lScName = "EsWhatsAppService";

        /// <summary>
        /// Constructor.
        /// </summary>
        public ProjectInstaller()
        {
            lScName = GetServiceName();
            // With Automatic start mode, DelayedAutoStart makes the service start shortly after
            // the other automatic services at boot rather than together with them.
            serviceInstaller.DelayedAutoStart = true;
            serviceInstaller.DisplayName = lScName;
            serviceInstaller.ServiceName = lScName;
            serviceInstaller.Description = "This Application is used to Send WhatsApp Message to client.";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            procesServiceInstaller.Account = ServiceAccount.LocalSystem;
            procesServiceInstaller.Parent = this;
            this.Installers.Add(serviceInstaller);
            this.Installers.Add(procesServiceInstaller);
        }

        /// <summary>
        /// Starts the service as soon as installation finishes, so no reboot or manual start is
        /// needed. An exception from Start propagates out of this method.
        /// </summary>
        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            using (ServiceController scm = new ServiceController(serviceInstaller.ServiceName))
            {
                scm.Start();
            }

        }
        /// <summary>
        /// Opens the configuration file of the assembly containing this installer and reads its
        /// ServiceName app setting. If the file or the key is missing, the null or failed lookup
        /// throws, and the catch returns the default name.
        /// </summary>
        public string GetServiceName()
        {
            try
            {
                Assembly assembly = Assembly.GetAssembly(typeof(ProjectInstaller));
                Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(assembly.Location);
                return config.AppSettings.Settings["ServiceName"].Value.ToString();
            }
            catch (Exception)
            {
                return "EsWhatsAppService";
            }



        }

        #endregion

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


        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components = null;
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "Service1";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        #endregion
    }
}
