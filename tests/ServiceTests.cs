using System.Configuration.Install;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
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

	// OnStart and OnStop as the service control manager calls them
	static void Call(CalveRexWinService service, string name, params object[] args)
	{
		typeof(CalveRexWinService).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
	}

	static byte[] Reply(TcpClient client)
	{
		MemoryStream reply = new MemoryStream();
		// CopyTo returns only once the service closes the connection.
		client.GetStream().CopyTo(reply);
		return reply.ToArray();
	}

	static byte[] Request(byte product)
	{
		using( TcpClient client = new TcpClient("127.0.0.1", 5093) )
		{
			client.GetStream().WriteByte(product);
			return Reply(client);
		}
	}

	[Fact]
	public void RequestIsRefusedWithoutLicenseAndPortClosesOnStop()
	{
		CalveRexWinService service = new CalveRexWinService();

		// Without the cast, params would spread the empty array into no arguments instead of
		// passing it to OnStart.
		Call(service, "OnStart", (object)new string[0]);
		try
		{
			Assert.Equal(new byte[] { 1 }, Request(3));
		}
		finally
		{
			Call(service, "OnStop");
		}
		// After OnStop the port must refuse connections.
		Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 5093));
	}

	[Fact]
	public void ClientThatSendsNothingGetsNoReplyAndNextClientIsAnswered()
	{
		CalveRexWinService service = new CalveRexWinService();

		Call(service, "OnStart", (object)new string[0]);
		try
		{
			// A client that closes at once must not stall the service.
			new TcpClient("127.0.0.1", 5093).Close();
			using( TcpClient silent = new TcpClient("127.0.0.1", 5093) )
			{
				// A longer wait throws rather than hanging; this client must be closed with
				// nothing sent.
				silent.ReceiveTimeout = 5000;
				Assert.Empty(Reply(silent));
			}
			Assert.Equal(new byte[] { 1 }, Request(200));
		}
		finally
		{
			Call(service, "OnStop");
		}
	}
}
