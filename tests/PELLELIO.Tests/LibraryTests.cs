using PELLELIO.ECHost;
using PELLELIO.IxdeRo;
using PELLELIO.wMBusHost;
using Xunit;

namespace PELLELIO.Tests
{
	public class LibraryTests
	{
		[Fact]
		public unsafe void CalcCrc16OfTheCheckString()
		{
			byte[] data = System.Text.Encoding.ASCII.GetBytes("123456789");
			using (CECHost host = new CECHost())
			fixed (byte* p = data)
			{
				Assert.Equal(0xFEE8, host.CalcCrc16(p, (ushort)data.Length));
				Assert.Equal(0, host.CalcCrc16(p, 0));
			}
		}

		[Fact]
		public void FlipBitsReversesAllBits()
		{
			using (CECHost host = new CECHost())
			{
				Assert.Equal(int.MinValue, host.FlipBits(1));
				Assert.Equal(1, host.FlipBits(int.MinValue));
				Assert.Equal(0x0F0000F0, host.FlipBits(0x0F0000F0));
			}
		}

		[Theory]
		[InlineData(Devices.IMST, 51u, 51, true)]
		[InlineData(Devices.AMBER, 38u, 38, true)]
		[InlineData(Devices.AMBER8465, 38u, 39, true)]
		[InlineData(Devices.ADEUNIS, 128u, 128, false)]
		public void StickSwitchFollowsTheOpenedStick(uint port, uint family, int model, bool hasMeterList)
		{
			using (CwMBusHost stick = new CwMBusHost())
			{
				Assert.True(stick.Open(port, 57600, family) > 0);
				Assert.Equal(model, stick.GetStickID());
				Assert.True(stick.InitDevice());
				Assert.Equal(hasMeterList, stick.RefreshMeterList());
				Assert.Equal(0, stick.GetNumberSniffPackets());
				stick.Close();
			}
		}

		[Fact]
		public unsafe void DisposingTwiceFreesAndClosesOnce()
		{
			CECHost host = new CECHost();
			Assert.True(host.Open(Devices.Meter, 115200, 0, 0, 1, true, 0) > 0);
			host.Dispose();
			host.Dispose();
			_UMGD name = new _UMGD("COM1");
			Assert.True((sbyte*)name != null);
			name.Dispose();
			name.Dispose();

			// a stick host closed before it is disposed leaves the stick that another host opened since
			CwMBusHost first = new CwMBusHost();
			Assert.True(first.Open(Devices.IMST, 57600, 51) > 0);
			first.Close();
			using (CwMBusHost second = new CwMBusHost())
			{
				Assert.True(second.Open(Devices.IMST, 57600, 51) > 0);
				first.Dispose();
				first.Dispose();
				Assert.True(second.InitDevice());
			}
		}

		[Fact]
		public void StickOfAnotherFamilyOrNoStickIsNotOpened()
		{
			using (CwMBusHost stick = new CwMBusHost())
			{
				Assert.Equal(0, stick.Open(Devices.IMST, 57600, 38));
				Assert.Equal(0, stick.Open(Devices.Nothing, 57600, 51));
				Assert.Equal(0, stick.GetStickID());
				Assert.False(stick.InitDevice());
			}
		}
	}
}
