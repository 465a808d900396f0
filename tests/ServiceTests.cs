using System.Configuration.Install;
using System.ServiceProcess;
using CalveRex;
using Xunit;

public class ServiceTests
{
	[Fact]
	public void InstallerInstallsTheServiceAsLocalSystemStartedAutomatically()
	{
		ServiceProcessInstaller process = null;
		ServiceInstaller service = null;

		foreach( Installer installer in new ProjectInstaller().Installers )
		{
			if( installer is ServiceProcessInstaller )
				process = (ServiceProcessInstaller)installer;
			if( installer is ServiceInstaller )
				service = (ServiceInstaller)installer;
		}

		Assert.Equal(new CalveRexWinService().ServiceName, service.ServiceName);
		Assert.Equal(ServiceAccount.LocalSystem, process.Account);
		Assert.Equal(ServiceStartMode.Automatic, service.StartType);
	}
}
