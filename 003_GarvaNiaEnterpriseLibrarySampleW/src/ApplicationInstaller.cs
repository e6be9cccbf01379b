using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Configuration.Install;

namespace GarvaNia.EnterpriseLibrary.SampleWebApplication
{
    /// <summary>
    /// Marked with RunInstaller so that installation tools scanning the assembly pick up this
    /// installer.
    /// </summary>
    [RunInstaller(true)]
    public class ApplicationInstaller : Installer
    {
        #region Constructors

        public ApplicationInstaller()
        {
            // Registers the event-log source in the Application log. Creating a source needs
            // administrative rights, so it belongs to installation rather than to the running web
            // application.
            InitializeComponent();
        }

        #endregion

        /// <summary>
		/// Releases unmanaged resources and performs other cleanup operations before the <see cref="ApplicationInstaller"/> is
		/// reclaimed by garbage collection.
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
        private void InitializeComponent()
        {
            this.ApplicationEventLogInstaller = new System.Diagnostics.EventLogInstaller();

            // ApplicationEventLogInstaller
            this.ApplicationEventLogInstaller.CategoryCount = 0;
            this.ApplicationEventLogInstaller.CategoryResourceFile = null;
            this.ApplicationEventLogInstaller.Log = "Application";
            this.ApplicationEventLogInstaller.MessageResourceFile = null;
            this.ApplicationEventLogInstaller.ParameterResourceFile = null;
            this.ApplicationEventLogInstaller.Source = "GarvaNia Enterprise Library Sample Web Application";

            // ApplicationInstaller
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { 
            this.ApplicationEventLogInstaller});
        }
        private System.Diagnostics.EventLogInstaller ApplicationEventLogInstaller;
        
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #endregion
    }
}
