using System.Runtime.CompilerServices;
using Xunit;

// the stand-in devices are shared state per port and per stick driver
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELLELIO.Tests
{
	static class Devices
	{
		public const uint Meter = 3, Collector = 4, IMST = 5, AMBER = 6, ADEUNIS = 7, AMBER8465 = 8, Printer = 9, AMBER8665 = 14, Nothing = 30;

		[ModuleInitializer]
		internal static void Plug()
		{
			System.Environment.SetEnvironmentVariable("PELLELIO_DEVICES",
				"3=meter:0x5A1B2C3D4E5F6071,4=collector,5=stick:51,6=stick:38,7=stick:128,8=stick:39,9=printer,10=meter,11=collector,12=meter,13=collector,14=stick:83,15=printer");
		}
	}
}
