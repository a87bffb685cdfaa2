using PELLELIO.ECHost;
using Xunit;

namespace PELLELIO.Tests
{
	// ECSN's jobs: Check (serial number -> id), Calc (id -> serial number), DONGLECOM (logger feature)
	public class SerialNumberTests
	{
		const string Id = "0x5A1B2C3D4E5F6071";

		static string Calc(CECHost host, string id, byte cable, int hw)
		{
			string sn = id;
			Assert.Equal(0, host.GetSerialNumber(ref sn, 0, cable, hw));
			return sn;
		}

		[Fact]
		public void CalcThenCheckGivesBackIdCableAndHWCode()
		{
			using (CECHost host = new CECHost())
			{
				string sn = Calc(host, Id, 1, 21);
				Assert.Equal(19, sn.Length);
				Assert.Equal(-1, sn.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()));
				byte cable = 0;
				int hw = 0;
				Assert.Equal(CTYPE.T_OK, host.SerialNumber2ID(ref sn, ref cable, ref hw));
				Assert.Equal(Id, sn);
				Assert.Equal(1, cable);
				Assert.Equal(21, hw);
				Assert.Equal(0x04202609u, host.GetwMBUSIdentNumber(true)); // 6492831929604202609, last 8 digits as BCD

				string shortId = Calc(host, "0x0000ABCD", 0, 0);
				Assert.Equal(CTYPE.T_OK, host.SerialNumber2ID(ref shortId, ref cable, ref hw));
				Assert.Equal("0x0000ABCD", shortId);
				Assert.Equal(0, cable);
			}
		}

		[Theory]
		[InlineData(new[] { 3 }, CTYPE.T_NOK_PARAM_ERROR)]
		[InlineData(new[] { 0, 18 }, CTYPE.T_NOK_MBUS_PARITY_ME)]
		[InlineData(new[] { 1, 7, 15 }, 4)]
		public void CheckCorrectsUpToTwoWrongCharacters(int[] positions, int code)
		{
			using (CECHost host = new CECHost())
			{
				char[] sn = Calc(host, Id, 0, 7).ToCharArray();
				foreach (int p in positions)
					sn[p] = sn[p] == 'Z' ? 'Y' : 'Z';
				string text = new string(sn);
				byte cable = 1;
				int hw = 0;
				Assert.Equal(code, host.SerialNumber2ID(ref text, ref cable, ref hw));
				if (code < 4)
					Assert.Equal(Id, text);
			}
		}

		[Fact]
		public void CheckRejectsWrongLengthAndCountsUnknownCharactersAsWrong()
		{
			using (CECHost host = new CECHost())
			{
				byte cable = 0;
				int hw = 0;
				string sn = "ABCDEFGHJKMNPQRSTVW0";
				Assert.True(host.SerialNumber2ID(ref sn, ref cable, ref hw) >= 4);
				// the letter O typed for a zero is a wrong character, corrected like any other
				string zeros = Calc(host, "0x0000ABCD", 0, 0);
				Assert.Equal('0', zeros[0]);
				sn = "O" + zeros.Substring(1);
				Assert.Equal(CTYPE.T_NOK_PARAM_ERROR, host.SerialNumber2ID(ref sn, ref cable, ref hw));
				Assert.Equal("0x0000ABCD", sn);
				sn = "O!" + zeros.Substring(2);
				Assert.Equal(CTYPE.T_NOK_MBUS_PARITY_ME, host.SerialNumber2ID(ref sn, ref cable, ref hw));
				sn = "O!" + (zeros[2] == 'Z' ? 'Y' : 'Z') + zeros.Substring(3);
				Assert.Equal(4, host.SerialNumber2ID(ref sn, ref cable, ref hw));
			}
		}

		[Fact]
		public void DongleGivesItsFeatureWhichIsNotTheLicensedOne()
		{
			using (CECHost host = new CECHost())
			{
				Assert.True(host.Open(Devices.Meter, 115200, 0, 0, 1, 0) > 0);
				Assert.Equal(host.SAIDENTIFIER, host.GetManufacturerIdentification());
				Assert.True(host.IsAppTypeSensor());
				uint feature = host.CalcLoggerCRC(host.GetSerialID(), 13693);
				Assert.Equal(feature, host.CalcLoggerCRC(0x5A1B2C3D4E5F6071, 13693));
				// ECWin keys on the id cut to 32 bits, ECSN on the whole id: one key for both
				Assert.Equal(feature, host.CalcLoggerCRC((uint)host.GetSerialID(), 13693));
				Assert.False(host.VerifyLoggerCRC(feature, 13693));
				Assert.InRange(host.CalcLoggerCRCChecksum((int)feature), 0, 99);

				string own = "";
				Assert.Equal(0, host.GetSerialNumber(ref own, 1, 0, 0));
				Assert.Equal(Calc(host, Id, 0, host.GetHWCode()), own);
				// ECWin's Check on another number leaves the connected device's ident (labels, dialog)
				string other = Calc(host, "0x0000ABCD", 0, 0);
				byte cable = 0;
				int hw = 0;
				host.SerialNumber2ID(ref other, ref cable, ref hw);
				Assert.Equal(0x04202609u, host.GetwMBUSIdentNumber(true));
				host.Close();
				Assert.Equal(0, host.Open(Devices.Nothing, 115200, 0, 0, 1, 0));
				Assert.Equal(-1, host.GetSerialNumber(ref own, 1, 0, 0));
			}
		}
	}
}
