using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PELLELIO.ECHost
{
	/// <summary>Decryption state of a reading (error flags of CollectorActionGetMeterData and CwMBusHost.GetData4Meter).</summary>
	public enum EC_METERREADINGS
	{
		METERVALUE_NOTENCRYPTED,
		METERVALUE_ENCRYPTED,
		METERVALUE_DECRYPTED_OK,
		METERVALUE_DECRYPTED_ERROR,
		METERVALUE_DECRYPTED_INSTALLREQUEST
	}

	/// <summary>Status of a reading.</summary>
	public enum METERSTATES
	{
		METERSTATE_NOERROR,
		METERSTATE_NOVALUE,
		METERSTATE_BATTERYLOW
	}

	public partial class CECHost
	{
		/// <summary>Refreshes m_MeterPresent (bits 0-9) from the collector's meter list.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool CollectorActionRefreshMeterList()
		{
			uint present = 0;
			if (0 != Module1.EnergyCamHost_CollectorGetMeterList(m_ctx, ref present))
				return false;
			m_MeterPresent = present;
			return true;
		}

		/// <summary>The collector's own OMS identity: 0 manufacturer, 1 ident, 2 version, 3 type, 4 key; false past the last one.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool CollectorActionGetCollectorInfo(int index, ref string value)
		{
			ushort manufacturer = 0;
			uint ident = 0;
			byte version = 0, type = 0;
			byte* key = stackalloc byte[16];
			if (index < 0 || index > 4 || 0 != Module1.EnergyCamHost_CollectorGetInfo(m_ctx, ref manufacturer, ref ident, ref version, ref type, key))
				return false;
			value = MeterRecord.Detail(index, manufacturer, ident, version, type, key);
			return true;
		}

		/// <summary>
		/// One detail of the meter in a slot, as the tree shows it: 0 manufacturer ("0x" and 4 hex digits),
		/// 1 ident (8 digits), 2 version, 3 type (2 hex digits), 4 key (32 hex digits), 5 alias (the
		/// program keeps it: empty), 6 last value and 7 its time (empty before the first reading).
		/// False for an empty slot or a detail past 7.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool CollectorActionGetMeterInfo(int meter, int detail, ref string value)
		{
			ushort manufacturer = 0;
			uint ident = 0;
			byte version = 0, type = 0;
			byte* key = stackalloc byte[16];
			if (detail < 0 || detail > 7 || 0 != Module1.EnergyCamHost_CollectorGetMeter(m_ctx, meter, ref manufacturer, ref ident, ref version, ref type, key))
				return false;
			if (detail <= 4)
				value = MeterRecord.Detail(detail, manufacturer, ident, version, type, key);
			else if (detail == 5 || 0 != Module1.EnergyCamHost_CollectorGetMeterData(m_ctx, meter, m_pCollectorMeterdata))
				value = "";
			else
				value = MeterRecord.Detail(m_pCollectorMeterdata, detail);
			return true;
		}

		/// <summary>Sets m_MeterHasData to the slots that have a new reading; true when there is one.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool CollectorActionRefreshMeterDataList()
		{
			uint mask = 0;
			m_MeterHasData = 0;
			if (0 != Module1.EnergyCamHost_CollectorGetMeterDataList(m_ctx, ref mask))
				return false;
			m_MeterHasData = mask;
			return 0 != mask;
		}

		/// <summary>
		/// Reads the new reading of the lowest slot left in m_MeterHasData and takes that slot out, so
		/// CollectorHasMeterData turns false after the last one. +1 a reading, -1 a record layout this
		/// library does not know (version issue), 0 nothing read. data gets "manufacturer ident", time
		/// the meter detail numbered detail (7: the reading's time).
		/// </summary>
		public unsafe int CollectorActionGetMeterData(ref int meterIndex, ref string value, ref int status, ref string data, ref int errorFlags, ref string rssi, ref string readingId, ref int scale, ref string time, uint detail)
		{
			if (0 == m_MeterHasData)
				return 0;
			int slot = 0;
			while (0 == (m_MeterHasData & (1u << slot)))
				slot++;
			m_MeterHasData &= ~(1u << slot);
			if (0 != Module1.EnergyCamHost_CollectorGetMeterData(m_ctx, slot, m_pCollectorMeterdata))
				return 0;
			if (!MeterRecord.Read(m_pCollectorMeterdata, ref meterIndex, ref value, ref status, ref data, ref errorFlags, ref rssi, ref readingId, ref scale, ref time, detail))
				return -1;
			return 1;
		}

		/// <summary>Registers a meter in the collector's first free slot; ident as typed (decimal digits), sent as BCD.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool CollectorActionAddMeter(ushort manufacturer, uint ident, byte version, byte type)
		{
			return 0 <= Module1.EnergyCamHost_CollectorAddMeter(m_ctx, manufacturer, MeterRecord.ToBcd(ident), version, type);
		}

		public unsafe int CollectorActionRemoveMeter(int index)
		{
			if (0 != Module1.EnergyCamHost_CollectorRemoveMeter(m_ctx, index))
				return -1;
			m_MeterPresent &= ~(1u << index);
			m_MeterHasData &= ~(1u << index);
			return 0;
		}

		/// <summary>Reads, or with write sets, whether the collector accepts OMS installation requests.</summary>
		public unsafe int ActionGetSetOMSInstallation(ref bool autoInstall, [MarshalAs(UnmanagedType.U1)] bool write)
		{
			byte accept = (byte)(autoInstall ? 1 : 0);
			if (0 != Module1.EnergyCamHost_GetSetOMSInstallation(m_ctx, ref accept, (byte)(write ? 1 : 0)))
				return -1;
			autoInstall = 0 != accept;
			return 0;
		}

		/// <summary>True when the collector writes the meter-data records this library reads.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool CheckCollectorVersion()
		{
			return MeterRecord.Layout == Module1.EnergyCamHost_CollectorGetDataLayout(m_ctx);
		}

		/// <summary>
		/// Sets a 16-byte OMS key: appType 0x400 (collector) the key of the meter in slot meterIndex, 0x100
		/// (meter reader) the device's own key. != 0 OK.
		/// </summary>
		public unsafe int SetOMSMeterKey(byte[] key, int appType, int meterIndex)
		{
			fixed (byte* p = key)
				return 0 == Module1.EnergyCamHost_SetOMSMeterKey(m_ctx, p, appType, meterIndex) ? 1 : 0;
		}

		/// <summary>Sets the device clock to now (UTC); 0 OK.</summary>
		public unsafe int ActionSetTime()
		{
			return 0 == Module1.EnergyCamHost_SetTime(m_ctx, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds()) ? 0 : -1;
		}

		/// <summary>Appends one reading to the XML file named in file (see XmlLog.Append for the arguments).</summary>
		public int Log2XMLFile(string file, string reading, string value, string swVersion, string gain, string selfCheck, string rssi, string readingId, string digits, int scale, string image, string status, [MarshalAs(UnmanagedType.U1)] bool append)
		{
			m_XMLFilename = file;
			return XmlLog.Append(file, reading, value, swVersion, gain, selfCheck, rssi, readingId, digits, scale, image, status, append);
		}
	}

	/// <summary>
	/// The 34-byte meter-data record that the collector and the radio-stick drivers fill: 0 layout (1),
	/// 1 slot (0xFF: a meter in no slot), 2 status (METERSTATES), 3 decryption (EC_METERREADINGS),
	/// 4 RSSI in dBm (signed), 5 access number, 6-7 manufacturer, 8-11 ident (BCD), 12-15 value,
	/// 16 decimals of the value, 17-20 time (seconds since 1970-01-01 UTC), numbers least significant
	/// byte first. Also the text forms of meter details that both hosts report.
	/// </summary>
	internal static unsafe class MeterRecord
	{
		public const int Layout = 1;

		static uint U32(byte* r, int at)
		{
			return (uint)(r[at] | r[at + 1] << 8 | r[at + 2] << 16 | r[at + 3] << 24);
		}

		/// <summary>Decimal digits to BCD: 12345678 becomes 0x12345678.</summary>
		public static uint ToBcd(uint n)
		{
			uint bcd = 0;
			for (int shift = 0; n != 0; shift += 4, n /= 10)
				bcd |= (n % 10) << shift;
			return bcd;
		}

		/// <summary>"manufacturer ident" (one space), the id of a meter in readings.</summary>
		public static string Id(ushort manufacturer, uint ident)
		{
			return Detail(0, manufacturer, ident, 0, 0, null) + " " + Detail(1, manufacturer, ident, 0, 0, null);
		}

		/// <summary>Registration details 0-4: manufacturer, ident, version, type, key.</summary>
		public static string Detail(int detail, ushort manufacturer, uint identBcd, byte version, byte type, byte* key)
		{
			switch (detail)
			{
				case 0: return "0x" + manufacturer.ToString("X4");
				case 1: return identBcd.ToString("X8");
				case 2: return version.ToString("X2");
				case 3: return type.ToString("X2");
				default:
					StringBuilder sb = new StringBuilder(32);
					for (int i = 0; i < 16; i++)
						sb.Append(key[i].ToString("X2"));
					return sb.ToString();
			}
		}

		/// <summary>Reading details of a record: 6 the value, 7 its time (local, d/M/yyyy HH:mm:ss); others empty.</summary>
		public static string Detail(byte* r, int detail)
		{
			switch (detail)
			{
				case 6:
					if (r[2] != (byte)METERSTATES.METERSTATE_NOERROR)
						return "";
					int decimals = r[16];
					return ((decimal)U32(r, 12) / Scale(decimals)).ToString("F" + decimals, CultureInfo.InvariantCulture);
				case 7:
					return DateTimeOffset.FromUnixTimeSeconds(U32(r, 17)).LocalDateTime.ToString("d/M/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
				default:
					return "";
			}
		}

		static int Scale(int decimals)
		{
			int scale = 1;
			while (decimals-- > 0)
				scale *= 10;
			return scale;
		}

		/// <summary>Fills the outputs of a reading from a record; false when its layout is not known.</summary>
		public static bool Read(byte* r, ref int meterIndex, ref string value, ref int status, ref string id, ref int errorFlags, ref string rssi, ref string readingId, ref int scale, ref string detailText, uint detail)
		{
			if (r[0] != Layout)
				return false;
			meterIndex = r[1];
			status = r[2];
			errorFlags = r[3];
			rssi = ((sbyte)r[4]).ToString(CultureInfo.InvariantCulture);
			readingId = r[5].ToString(CultureInfo.InvariantCulture);
			id = Id((ushort)(r[6] | r[7] << 8), U32(r, 8));
			value = Detail(r, 6);
			scale = Scale(r[16]);
			detailText = Detail(r, (int)detail);
			return true;
		}
	}
}
