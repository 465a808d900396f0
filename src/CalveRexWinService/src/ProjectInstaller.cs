using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace CalveRex
{
	/// <summary>
	/// Lets installation tools find and run this installer for the assembly.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		// Required designer variable.
		private System.ComponentModel.Container components;

		public ProjectInstaller()
		{
			bool fInitOkay = false;
			try
			{
				InitializeComponent();
				fInitOkay = true;
			}
			finally
			{
				if( !fInitOkay )
				{
					// get rid of any managed resources allocated so far
					base.Dispose( true );
				}
			}
		}

		void _CleanupComponentResources()
		{
			// Clean up any components being used.
			if( components != null )
				components.Dispose();
		}

		/// <summary>
		/// ServiceName must match CalveRexWinService's ServiceName. The service runs as
		/// LocalSystem, so no account credentials are needed, and it starts automatically at boot.
		/// </summary>
		private void InitializeComponent()
		{
			serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

			// 
			// serviceProcessInstaller1
			// 
			serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
			serviceProcessInstaller1.Password = null;
			serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			serviceInstaller1.Description = "Provides Network License support for Northwind Tools products";
			serviceInstaller1.DisplayName = "Northwind Tools License Server";
			serviceInstaller1.ServiceName = "CalveRexWinService";
			serviceInstaller1.StartType = ServiceStartMode.Automatic;

			this.Installers.AddRange( new Installer[] { serviceProcessInstaller1, serviceInstaller1 } );
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				try
				{
					_CleanupComponentResources();
				}
				finally
				{
					// Call the Dispose method of the base class to perform cleanup for that part of the object.
					base.Dispose( true );
				}
			}
			else
				// Call the Dispose method of the base class to perform cleanup for that part of the object.
				base.Dispose( false );
		}
	}
}
