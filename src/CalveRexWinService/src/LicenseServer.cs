using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using Microsoft.Win32;

/// <summary>
/// Sent as the first response byte, so the order fixes the wire values: PASS is 0, FAIL is 1.
/// </summary>
enum PASSFAIL
{
	PASS,
	FAIL
}

public class LicenseServer : IDisposable
{
	Thread _serverThread;
	bool _exitFlag;
	EventLog _logFile;
	int _port;
	TcpListener _server;
	uint _clientIPAddr;
	bool _sendResponse;
	uint _serverKey;
	uint _machineIdA;
	uint _machineIdB;
	string _execDir;
	bool _isDongle;
	int[] _licenseServed;
	int[] _licenseFailed;
	int _licenseFailedNoLicense;
	int _licenseFailedOutOfLicense;
	int _licenseFailedExpired;
	
	public LicenseServer()
	{
		_exitFlag = false;
		_isDongle = false;
		_port = 5093;
		// 256 slots, so any product byte from a request (0 to 255) is a valid index.
		_licenseServed = new int[256];
		_licenseFailed = new int[256];
	} 
	
	private unsafe void _doWork()
	{
		while( !_exitFlag )
		{
			// Polls instead of blocking in AcceptTcpClient, so _exitFlag is seen within about 50
			// ms when no client is waiting.
			if( !_server.Pending() )
			{
				Thread.Sleep(50);
				continue;
			}

			try
			{
				using( TcpClient client = _server.AcceptTcpClient() )
				{
					NetworkStream stream = client.GetStream();
					byte[] request = new byte[1];
					PASSFAIL result;

					_clientIPAddr = BitConverter.ToUInt32( ((IPEndPoint)client.Client.RemoteEndPoint).Address.GetAddressBytes(), 0 );
					// A client that connects but sends nothing raises an IOException after one
					// second, which is caught below.
					stream.ReadTimeout = 1000;
					_sendResponse = stream.Read(request, 0, 1) == 1;

					if( _sendResponse )
					{
						int product = request[0];
						BinaryWriter writer = new BinaryWriter(stream);

						// Pins the fields so GetMachineId can write the ids through pointers.
						fixed( uint *idA = &_machineIdA, idB = &_machineIdB )
						{
							result = GetMachineId(idA, idB);
						}

						// The reply is 9 bytes on PASS (the result byte plus two little-endian
						// uints) and 1 byte on FAIL.
						writer.Write((byte)result);

						if( result == PASSFAIL.PASS )
						{
							writer.Write(_machineIdA);
							writer.Write(_machineIdB);
							++_licenseServed[product];
						}
						else
						{
							++_licenseFailed[product];
							++_licenseFailedNoLicense;
						}

						_logFile.WriteEntry( String.Format("Northwind Tools product {0} license {1} for {2}: {3} served, {4} refused",
							product, result == PASSFAIL.PASS ? "served" : "refused", new IPAddress(_clientIPAddr),
							_licenseServed[product], _licenseFailed[product]),
							result == PASSFAIL.PASS ? EventLogEntryType.Information : EventLogEntryType.Warning );
					}
				}
			}
			// the client sent nothing or dropped its connection: go on with the next client
			catch( IOException )
			{
			}
			catch( SocketException )
			{
			}
		}
		// The listener is stopped on the worker thread, after the loop exits.
		_server.Stop();
	}

	public void StartServer()
	{
		_server = new TcpListener(IPAddress.Any, _port);
		_server.Start();
		_serverThread = new Thread(_doWork);
		_serverThread.Start();
	}

	public void StopServer()
	{
		_exitFlag = true;
		// Waits a fixed second instead of joining the worker; a client already accepted can hold
		// the loop for up to the one-second read timeout.
		Thread.Sleep(1000);
	}

	public void SetEventLog(EventLog lf)
	{
		_logFile = lf;
	}

	unsafe PASSFAIL GetMachineId(uint *idA, uint *idB)
	{
		RegistryKey theKey;
		RegistryKey rk;
		byte[] fontdata;

		uint top;
		uint bottom;

		if( Module1.KL_FindDongle() )
		{
			uint ret;
			int r1, r2;

			ret = Module1.KFUNC(2, 33332, 26164, 31285);

			// Splits the 32-bit result: the low 16 bits go to ReturnValue1 and the high 16 bits to
			// ReturnValue2.
			Module1.ReturnValue1 = ret & 0xFFFF;
			Module1.ReturnValue2 = ret >> 16;

			// verify dongle authenticity
			r2 = Module1.rand();
			r1 = Module1.rand();
			ret = Module1.KFUNC(4, 0, r1, r2);
			
			Module1.ReturnValue1 = ret & 0xFFFF;
			Module1.ReturnValue2 = ret >> 16;
			
			// On a match, each id is filled as two 16-bit words from four data reads, word +0
			// first, then word +1.
			if( (ushort)Module1.ReturnValue1 == 0xABBA )
			{
				// get license codes
				*((ushort *)idA + 0)  = Module1.KL_ReadData( 1 );
				*((ushort *)idA + 1)  = Module1.KL_ReadData( 2 );
				*((ushort *)idB + 0)  = Module1.KL_ReadData( 3 );
				*((ushort *)idB + 1)  = Module1.KL_ReadData( 4 );
				
				ret = Module1.KFUNC(-1, 0, 0, 0);
				
				Module1.ReturnValue1 = ret & 0xFFFF;
				Module1.ReturnValue2 = ret >> 16;
				
				// set to hardware license
				_isDongle = true;
			}
			else
			{
				_logFile.WriteEntry("Invalid Northwind Tools license dongle encountered", EventLogEntryType.Error);
				return PASSFAIL.FAIL;
			}
		}
		else
		{
			// A missing key, subkey or value returns FAIL without touching the ids.
			theKey = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\ASH WARE" );

			if( theKey == null )
			{
				return PASSFAIL.FAIL;
			}
			else
			{
				rk = theKey.OpenSubKey( @"CommanBaseGui\CBG Defaults" );

				if( rk == null )
				{
					return PASSFAIL.FAIL;
				}

				fontdata = (byte[])rk.GetValue("Fonts");

				if( fontdata == null )
				{
					return PASSFAIL.FAIL;
				}

				*idB = 0;
				*idA = 0;

				// Reads exactly 512 bytes of the value. The sbyte cast sign-extends, so 0xFF adds
				// 0xFFFFFFFF (a net subtract of 1), and uint arithmetic wraps. Example: a first
				// byte of 0x01 gives idA 0x200022 and idB 0x82000080.
				for( int i=0; i<512; ++i )
				{	//(key A)<-(key A) + (large integer representing key data, byte by byte)
					*idA += (uint)(sbyte)fontdata[i];
					*idB += (uint)(sbyte)fontdata[i];

					*idA ^= 0x100010; //(key A)<-(key A) bitwise XOR (constant mask)
					*idB ^= 0x4000100;

					//(key A)<-(key A) rotated left by 1 bit
					top = *idA;
					*idA = (top << 1) | (top >> 31 );

					//(key B)<-(key B) rotated right by 1 bit
					bottom = *idB;
					*idB = (bottom >> 1) | (bottom << 31);
				}
			}
		}
		return PASSFAIL.PASS;
	}

	protected virtual void Dispose(bool disposeManagedResources)
	{
	}

	// Dispose() calls Dispose(true)
	public void Dispose()
	{
		// NOTE: this instance will be disposed by explicit call to Dispose
		Dispose(true);

		// take this object off the finalization queue
		// to prevent finalization code for this object
		// from executing a second time.
		GC.SuppressFinalize(this);
	}

}
