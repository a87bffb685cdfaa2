using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PELLELIO.ECHost;
using PELLELIO.wMBusHost;
using Xunit;

namespace PELLELIO.Tests
{
	public class CollectorTests
	{
		const ushort Man = 6340; // what AddMeterDialog always gives
		const int Collector = 1024, Details = 7; // SetOMSMeterKey app type, METERDETAILS.OMSLASTREADAT
		static readonly string FieldKeyHex = "00112233445566778899AABBCCDDEEFF";

		static CECHost OpenCollector(uint port)
		{
			CECHost host = new CECHost();
			Assert.True(0 < host.Open(port, 0) && host.SAIDENTIFIER == host.GetManufacturerIdentification() && host.IsAppTypeCollector());
			return host;
		}

		static int SlotOf(CECHost host, uint ident)
		{
			string value = "";
			for (int i = 0; i < 10; i++)
				if (host.CollectorActionGetMeterInfo(i, 1, ref value) && value == ident.ToString("00000000"))
					return i;
			return -1;
		}

		static int AddMeter(CECHost host, uint ident)
		{
			Assert.True(host.CollectorActionAddMeter(Man, ident, 1, 7));
			return SlotOf(host, ident);
		}

		/// <summary>OnCheckData's collector loop: (index, value, status, id, flags, time) of each reading.</summary>
		static List<(int index, string value, int status, string id, int flags, string time)> CheckData(CECHost host)
		{
			var readings = new List<(int, string, int, string, int, string)>();
			if (host.CollectorActionRefreshMeterDataList())
				do
				{
					int index = 1, status = 0, flags = 0, scale = 1;
					string value = "", id = "", rssi = "", readingId = "", time = "";
					if (1 == host.CollectorActionGetMeterData(ref index, ref value, ref status, ref id, ref flags, ref rssi, ref readingId, ref scale, ref time, Details))
						readings.Add((index, value, status, id, flags, time));
				} while (host.CollectorHasMeterData() && readings.Count <= 10); // bounded: a loop that never ends fails
			return readings;
		}

		/// <summary>OnCheckData's stick loop; GetNumberSniffPackets for unknown telegrams as in COUNT mode.</summary>
		static List<(int index, string value, string id, int flags, int sniffs)> CheckData(CwMBusHost stick)
		{
			var readings = new List<(int, string, string, int, int)>();
			if (stick.RefreshMeterDataList())
				do
				{
					int index = 1, status = 0, flags = 0, scale = 1;
					string value = "", id = "", rssi = "", readingId = "", hid = "";
					if (!stick.GetData4Meter(ref index, ref value, ref status, ref id, ref flags, ref rssi, ref readingId, ref scale, ref hid, Details))
						break;
					readings.Add((index, value, id, flags, index >= 10 ? stick.GetNumberSniffPackets() : 0));
				} while (stick.RefreshMeterDataList() && readings.Count <= 10);
			return readings;
		}

		[Fact]
		public void CollectorIsFoundAndIdentified()
		{
			using (CECHost host = OpenCollector(Devices.Collector))
			{
				string[] info = new string[5];
				for (int i = 0; i < 5; i++)
					Assert.True(host.CollectorActionGetCollectorInfo(i, ref info[i]));
				Assert.Equal("0x18BC", info[0]);
				Assert.Matches("^[0-9]{8}$", info[1]);
				Assert.Equal(32, info[4].Length);
				Assert.False(host.CollectorActionGetCollectorInfo(5, ref info[0]));
				Assert.True(host.CheckCollectorVersion());
				host.Close();
			}
		}

		[Fact]
		public void AddedMeterIsListedAndCounted()
		{
			using (CECHost host = OpenCollector(Devices.Collector))
			{
				int before = host.CollectorGetNumDevices();
				int slot = AddMeter(host, 41000001);
				Assert.Equal(before + 1, host.CollectorGetNumDevices());
				Assert.True(host.IsMeterPresent(slot));
				string[] info = new string[8];
				for (int i = 0; i < 8; i++)
					Assert.True(host.CollectorActionGetMeterInfo(slot, i, ref info[i]));
				Assert.Equal(new[] { "0x18C4", "41000001", "01", "07", new string('0', 32), "", "", "" }, info);
				Assert.False(host.CollectorActionGetMeterInfo(slot, 8, ref info[0]));
			}
		}

		[Fact]
		public void RemovedMeterIsGone()
		{
			using (CECHost host = OpenCollector(Devices.Collector))
			{
				int slot = AddMeter(host, 42000001);
				int count = host.CollectorGetNumDevices();
				Assert.Equal(0, host.CollectorActionRemoveMeter(slot));
				Assert.False(host.IsMeterPresent(slot));
				Assert.Equal(count - 1, host.CollectorGetNumDevices());
				string value = "";
				Assert.False(host.CollectorActionGetMeterInfo(slot, 0, ref value));
			}
		}

		[Fact]
		public void CheckDataReadsEachPresentMeterOnceAndEnds()
		{
			using (CECHost host = OpenCollector(11))
			{
				int a = AddMeter(host, 11000001), b = AddMeter(host, 11000002);
				Assert.Equal(0, host.ActionSetTime());
				var readings = CheckData(host);
				var indexes = readings.Select(r => r.index).ToList();
				Assert.Equal(indexes.Distinct(), indexes);
				Assert.Subset(new HashSet<int>(indexes), new HashSet<int> { a, b });
				var first = readings.Single(r => r.index == a);
				Assert.Equal("0x18C4 11000001", first.id);
				Assert.Equal(((int)EC_METERREADINGS.METERVALUE_ENCRYPTED, (int)METERSTATES.METERSTATE_NOVALUE, ""), (first.flags, first.status, first.value));
				Assert.StartsWith(DateTime.Now.ToString("d/M/yyyy ", CultureInfo.InvariantCulture), first.time);
				string at = "";
				Assert.True(host.CollectorActionGetMeterInfo(a, Details, ref at));
				Assert.Equal(first.time, at);
				Assert.Empty(CheckData(host)); // the meters send again only after their interval
				Assert.False(host.CollectorHasMeterData());
			}
		}

		[Fact]
		public void MeterKeySetWithSetOMSMeterKeyDecryptsItsReadings()
		{
			using (CECHost host = OpenCollector(13))
			{
				int good = AddMeter(host, 13000001), bad = AddMeter(host, 13000002);
				Assert.NotEqual(0, host.SetOMSMeterKey(FieldMeter.FieldKey, Collector, good));
				Assert.NotEqual(0, host.SetOMSMeterKey(Enumerable.Repeat((byte)1, 16).ToArray(), Collector, bad));
				string key = "";
				Assert.True(host.CollectorActionGetMeterInfo(good, 4, ref key));
				Assert.Equal(FieldKeyHex, key);
				var readings = CheckData(host);
				var ok = readings.Single(r => r.index == good);
				Assert.Equal(((int)EC_METERREADINGS.METERVALUE_DECRYPTED_OK, (int)METERSTATES.METERSTATE_NOERROR, "0.125"), (ok.flags, ok.status, ok.value));
				Assert.Equal((int)EC_METERREADINGS.METERVALUE_DECRYPTED_ERROR, readings.Single(r => r.index == bad).flags);
				Assert.Equal(0, host.SetOMSMeterKey(FieldMeter.FieldKey, Collector, 9)); // empty slot
			}
		}

		[Fact]
		public void OMSInstallationFlagIsWrittenAndRead()
		{
			using (CECHost host = OpenCollector(Devices.Collector))
			{
				foreach (bool accept in new[] { true, false })
				{
					bool written = accept, read = !accept;
					Assert.Equal(0, host.ActionGetSetOMSInstallation(ref written, true));
					Assert.Equal(0, host.ActionGetSetOMSInstallation(ref read, false));
					Assert.Equal(accept, read);
				}
			}
		}

		[Fact]
		public void WMBusInstallationRegistersTheMeterReaderAtTheCollectorThatAcceptsIt()
		{
			using (CECHost collector = OpenCollector(Devices.Collector))
			using (CECHost meter = new CECHost())
			{
				Assert.True(meter.Open(Devices.Meter, 115200, 0, 0, 1, 0) > 0);
				byte type = 0, packet = 0;
				bool useId = false, manual = false, encrypt = false, rf = false, oms = false;
				uint idReg = 0, obis = 0, period = 0;
				Assert.Equal(0, meter.ActionGetSetOMSConfig(ref type, ref useId, ref idReg, ref manual, ref encrypt, ref rf, ref oms, ref packet, ref obis, ref period, false));
				rf = true;
				Assert.Equal(0, meter.ActionGetSetOMSConfig(ref type, ref useId, ref idReg, ref manual, ref encrypt, ref rf, ref oms, ref packet, ref obis, ref period, true));
				Assert.True(collector.CollectorActionRefreshMeterList());
				int free = Enumerable.Range(0, 10).First(i => !collector.IsMeterPresent(i));
				string address = "", collectorIdent = "", meterKey = "", slotKey = "";
				foreach (bool accept in new[] { false, true })
				{
					bool written = accept;
					Assert.Equal(0, collector.ActionGetSetOMSInstallation(ref written, true));
					// ECWin's OnInstallwMBus, then its result and the collector address
					Assert.Equal(0, meter.ActionOCRInstallation(false, false, false));
					Assert.Equal(3, MeterTests.WaitDone(meter));
					int result = 0;
					Assert.Equal(0, meter.GetResultOMSInstallation(ref result));
					Assert.Equal(0, meter.GetOMSDetails(1, ref address));
					if (!accept)
						Assert.Equal((0xFFFC, ""), (result, address));
					else
						Assert.InRange(result, 1, 0xFFFB);
				}
				int slot = SlotOf(collector, 4202609); // the meter reader's ident: the last 8 digits of its id
				Assert.Equal(free, slot);
				Assert.True(collector.CollectorActionGetCollectorInfo(1, ref collectorIdent));
				Assert.Contains(" " + collectorIdent + " ", address);
				Assert.Equal(0, meter.GetOMSDetails(2, ref meterKey));
				Assert.True(collector.CollectorActionGetMeterInfo(slot, 4, ref slotKey));
				Assert.Equal(meterKey, "0x" + slotKey);

				bool off = false;
				collector.ActionGetSetOMSInstallation(ref off, true);
				collector.CollectorActionRemoveMeter(slot);
				meter.ActionGetSetOMSConfig(ref type, ref useId, ref idReg, ref manual, ref encrypt, ref off, ref oms, ref packet, ref obis, ref period, true);
			}
		}

		[Fact]
		public void StickMeterAddedSendsItsReading()
		{
			using (CwMBusHost stick = new CwMBusHost())
			{
				Assert.True(stick.Open(Devices.IMST, 57600, 51) > 0 && stick.InitDevice());
				Assert.True(stick.AddMeter(2, Man, 22000002, 1, 7, FieldMeter.FieldKey));
				var reading = Assert.Single(CheckData(stick), r => r.index < 10);
				Assert.Equal((2, "0.125", "0x18C4 22000002", (int)EC_METERREADINGS.METERVALUE_DECRYPTED_OK), (reading.index, reading.value, reading.id, reading.flags));
				Assert.True(stick.AddMeter(2, Man, 22000002, 1, 7, FieldMeter.FieldKey)); // the program registers its meters again on each tree rebuild
				Assert.DoesNotContain(CheckData(stick), r => r.index < 10); // the telegram already read does not come again
				Assert.True(stick.RemoveMeter(2));
				stick.Close();
			}
		}

		[Fact]
		public void SnifferReportsTheUnknownTelegram()
		{
			using (CwMBusHost stick = new CwMBusHost())
			{
				Assert.True(stick.Open(Devices.AMBER, 57600, 38) > 0 && stick.InitDevice());
				var unknown = Assert.Single(CheckData(stick), r => r.index >= 10);
				Assert.Equal(new[] { "0x2C2D", "99000001" }, unknown.id.Split(' '));
				Assert.Equal(((int)EC_METERREADINGS.METERVALUE_ENCRYPTED, 1), (unknown.flags, unknown.sniffs));
				stick.Close();
			}
		}

		[Fact]
		public void StickRadioModeSwitchesBetweenT2AndS2()
		{
			using (CwMBusHost stick = new CwMBusHost())
			{
				Assert.True(stick.Open(Devices.ADEUNIS, 57600, 128) > 0);
				Assert.True(stick.GetSetRFTypeS2(true));
				Assert.False(stick.GetSetRFTypeT2(false));
				Assert.True(stick.GetSetRFTypeS2(false));
				Assert.True(stick.GetSetRFTypeT2(true));
				Assert.True(stick.GetSetRFTypeT2(false));
				stick.Close();
			}
		}

		[Fact]
		public void CallsWithoutADeviceFail()
		{
			using (CECHost host = new CECHost())
			using (CwMBusHost stick = new CwMBusHost())
			{
				string value = "";
				Assert.Equal(0, host.Open(Devices.Nothing, 0));
				Assert.False(host.CollectorActionGetCollectorInfo(0, ref value));
				Assert.False(host.CollectorActionRefreshMeterDataList() || host.CollectorHasMeterData());
				Assert.False(host.CollectorActionAddMeter(Man, 1, 1, 7));
				Assert.Equal(-1, host.CollectorActionRemoveMeter(0));
				Assert.Equal(0, host.SetOMSMeterKey(FieldMeter.FieldKey, Collector, 0));
				Assert.NotEqual(0, host.ActionSetTime());
				Assert.False(stick.AddMeter(0, Man, 1, 1, 7, FieldMeter.FieldKey));
				Assert.False(stick.GetSetRFTypeT2(true));
				Assert.Empty(CheckData(stick));
			}
		}

		[Fact]
		public void BothHostsAppendToOneWellFormedXmlLog()
		{
			string file = Path.Combine(Path.GetTempPath(), "h5-" + Guid.NewGuid() + ".xml");
			try
			{
				using (CECHost host = new CECHost())
				using (CwMBusHost stick = new CwMBusHost())
				{
					Assert.Equal(0, host.Log2XMLFile(file, "-----123.5--", "123.456", "1.0.13693", "", "", "-70", "12", "", 1000, "", "Decryption OK", true));
					Assert.Equal(0, stick.Log2XMLFile(file, "-------0.1--", "0.125", "13693", "", "", "-71", "3", "", 1000, "", "Encrypted", true));
				}
				XElement[] entries = XDocument.Load(file).Root.Elements("reading").ToArray();
				Assert.Equal(new[] { "123.456", "0.125" }, entries.Select(e => (string)e.Attribute("value")));
				Assert.Equal(new[] { "-70", "Encrypted" }, new[] { (string)entries[0].Attribute("rssi"), (string)entries[1].Attribute("status") });
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
