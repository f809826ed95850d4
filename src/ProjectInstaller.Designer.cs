namespace TeldeVo
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        // Installer overrides Dispose to clean up the component list.
        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                    components.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // NOTE: The following procedure is required by the Component Designer
        // It can be modified using the Component Designer.
        // Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            ZmsServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            ZmsServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // ZmsServiceProcessInstaller
            // 
            ZmsServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            ZmsServiceProcessInstaller.Password = null;
            ZmsServiceProcessInstaller.Username = null;
            // 
            // ZmsServiceInstaller
            // 
            ZmsServiceInstaller.ServiceName = "TeldeVo";
            ZmsServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            Installers.AddRange(new System.Configuration.Install.Installer[] { ZmsServiceProcessInstaller, ZmsServiceInstaller });
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        [System.Runtime.CompilerServices.AccessedThroughProperty("ZmsServiceProcessInstaller")]
        private System.ServiceProcess.ServiceProcessInstaller _ZmsServiceProcessInstaller;

        internal virtual System.ServiceProcess.ServiceProcessInstaller ZmsServiceProcessInstaller
        {
            get
            {
                return _ZmsServiceProcessInstaller;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _ZmsServiceProcessInstaller = value;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        [System.Runtime.CompilerServices.AccessedThroughProperty("ZmsServiceInstaller")]
        private System.ServiceProcess.ServiceInstaller _ZmsServiceInstaller;

        internal virtual System.ServiceProcess.ServiceInstaller ZmsServiceInstaller
        {
            get
            {
                return _ZmsServiceInstaller;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _ZmsServiceInstaller = value;
            }
        }
    }
}
