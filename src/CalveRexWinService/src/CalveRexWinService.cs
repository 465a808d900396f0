using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace CalveRex
{
	public class CalveRexWinService : System.ServiceProcess.ServiceBase
	{
		// Required designer variable.
		private System.ComponentModel.Container components;

		private LicenseServer licenseServer;

		public CalveRexWinService()
		{
			// If InitializeComponent or the LicenseServer setup throws, the finally block releases
			// what was already created before the exception propagates.
			bool fInitOkay = false;

			try
			{
				InitializeComponent();

				licenseServer = new LicenseServer();
				licenseServer.SetEventLog(this.EventLog);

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

		static void Main()
		{
			// Blocks until the service control manager stops the service.
			ServiceBase.Run(new CalveRexWinService());
		}

		protected override void OnStart(string[] args)
		{
			licenseServer.StartServer();
		}

		protected override void OnStop()
		{
			licenseServer.StopServer();
		}

		/// <summary>
		/// ServiceName must equal the name ProjectInstaller registers, or the installed service
		/// will not match this class.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			
			// This CalveRexWinService can be stopped, paused and continued.
			this.CanStop = true;
			this.CanPauseAndContinue = true;
			this.AutoLog = true;
			this.ServiceName = "CalveRexWinService";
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
