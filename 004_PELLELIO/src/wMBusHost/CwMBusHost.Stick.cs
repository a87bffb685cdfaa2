using System;
using System.Runtime.InteropServices;
using PELLELIO.ECHost;

namespace PELLELIO.wMBusHost
{
	public partial class CwMBusHost
	{
		/// <summary>
		/// Opens the stick family chosen by stickId (51 IMST, 38 AMBER, 128 ADEUNIS) on the port;
		/// > 0 when a stick of that family answered. m_iStick keeps the family for the switches.
		/// </summary>
		public unsafe int Open(uint dwPort, uint dwBaudrate, uint stickId)
		{
			Close();
			m_iStick = 0;
			m_dwPort = 0;
			switch (stickId)
			{
				case 51://IMST
					m_hIMST = Module1.IMST_OpenDevice(dwPort, dwBaudrate);
					if (m_hIMST == null)
						return 0;
					break;
				case 38://Amber
					m_hAMBERCOM = Module1.AMBER_OpenDevice(dwPort, dwBaudrate);
					if (m_hAMBERCOM == (void*)(-1))
						return 0;
					break;
				case 128://Adeunis
					m_hADEUNISCOM = Module1.ADEUNIS_OpenDevice(dwPort, dwBaudrate);
					if (m_hADEUNISCOM == (void*)(-1))
						return 0;
					break;
				default:
					return 0;
			}
			m_iStick = (int)stickId;
			m_dwPort = dwPort;
			return (int)dwPort;
		}

		/// <summary>The model of the open stick: 51 IMST, 38/39/83 AMBER, 128 ADEUNIS; 0 none.</summary>
		public int GetStickID()
		{
			return 0 == m_iStick ? 0 : Module1.Stick_GetID(m_dwPort);
		}

		private const uint RADIOMODE_T2 = 0, RADIOMODE_S2 = 1;

		/// <summary>With set, switches the stick to T2 (true when it did); without, tells whether it is in T2.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetSetRFTypeT2([MarshalAs(UnmanagedType.U1)] bool set)
		{
			return set ? SetRadioMode(RADIOMODE_T2) : RADIOMODE_T2 == m_RadioMode;
		}

		/// <summary>With set, switches the stick to S2 (true when it did); without, tells whether it is in S2.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetSetRFTypeS2([MarshalAs(UnmanagedType.U1)] bool set)
		{
			return set ? SetRadioMode(RADIOMODE_S2) : RADIOMODE_S2 == m_RadioMode;
		}

		private unsafe bool SetRadioMode(uint mode)
		{
			int ok;
			switch (m_iStick)
			{
				case 51://IMST
					ok = Module1.IMST_SetRadioMode(m_hIMST, mode);
					break;
				case 38://Amber
					ok = Module1.AMBER_SetRadioMode(m_hAMBERCOM, mode);
					break;
				case 128://Adeunis
					ok = Module1.ADEUNIS_SetRadioMode(m_hADEUNISCOM, mode);
					break;
				default:
					return false;
			}
			if (0 != ok)
				m_RadioMode = mode;
			return 0 != ok;
		}

		/// <summary>Registers a meter in a slot (0-9) of the stick; ident as typed (decimal digits), sent as BCD; key 16 bytes.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool AddMeter(byte slot, ushort manufacturer, uint ident, byte version, byte type, byte[] key)
		{
			uint bcd = MeterRecord.ToBcd(ident);
			fixed (byte* p = key)
			{
				switch (m_iStick)
				{
					case 51://IMST
						return 0 != Module1.IMST_AddMeter(m_hIMST, slot, manufacturer, bcd, version, type, p);
					case 38://Amber
						return 0 != Module1.AMBER_AddMeter(m_hAMBERCOM, slot, manufacturer, bcd, version, type, p);
					case 128://Adeunis
						return 0 != Module1.ADEUNIS_AddMeter(m_hADEUNISCOM, slot, manufacturer, bcd, version, type, p);
				}
			}
			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool RemoveMeter(byte slot)
		{
			switch (m_iStick)
			{
				case 51://IMST
					return 0 != Module1.IMST_RemoveMeter(m_hIMST, slot);
				case 38://Amber
					return 0 != Module1.AMBER_RemoveMeter(m_hAMBERCOM, slot);
				case 128://Adeunis
					return 0 != Module1.ADEUNIS_RemoveMeter(m_hADEUNISCOM, slot);
			}
			return false;
		}

		/// <summary>
		/// Takes the next received telegram; false when none is left. meterIndex is its slot, or 255 for a
		/// meter in no slot (sniffer); id is "manufacturer ident" with one space; hid the meter detail
		/// numbered detail (7: the time received).
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool GetData4Meter(ref int meterIndex, ref string value, ref int status, ref string id, ref int errorFlags, ref string rssi, ref string readingId, ref int scale, ref string hid, uint detail)
		{
			int got;
			switch (m_iStick)
			{
				case 51://IMST
					got = Module1.IMST_GetData4Meter(m_hIMST, m_pCollectorMeterdata);
					break;
				case 38://Amber
					got = Module1.AMBER_GetData4Meter(m_hAMBERCOM, m_pCollectorMeterdata);
					break;
				case 128://Adeunis
					got = Module1.ADEUNIS_GetData4Meter(m_hADEUNISCOM, m_pCollectorMeterdata);
					break;
				default:
					return false;
			}
			return 0 != got && MeterRecord.Read(m_pCollectorMeterdata, ref meterIndex, ref value, ref status, ref id, ref errorFlags, ref rssi, ref readingId, ref scale, ref hid, detail);
		}

		/// <summary>Appends one reading to the XML file named in file; the same log as CECHost.Log2XMLFile.</summary>
		public int Log2XMLFile(string file, string reading, string value, string swVersion, string gain, string selfCheck, string rssi, string readingId, string digits, int scale, string image, string status, [MarshalAs(UnmanagedType.U1)] bool append)
		{
			return XmlLog.Append(file, reading, value, swVersion, gain, selfCheck, rssi, readingId, digits, scale, image, status, append);
		}
	}
}
