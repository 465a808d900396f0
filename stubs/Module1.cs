// Stand-in for Module1, the Northwind Tools license dongle's driver API.
// The dongle is a device that is not here: this answers as the driver does
// with no dongle attached. Nothing makes a dongle appear.
using System;

public static class Module1
{
	public static uint ReturnValue1;
	public static uint ReturnValue2;

	static Random _random = new Random();

	public static bool KL_FindDongle()
	{
		return false;
	}

	public static uint KFUNC(int command, int arg1, int arg2, int arg3)
	{
		return 0;
	}

	public static ushort KL_ReadData(int address)
	{
		return 0;
	}

	// C's rand(): 0 to 32767
	public static int rand()
	{
		return _random.Next(32768);
	}
}
