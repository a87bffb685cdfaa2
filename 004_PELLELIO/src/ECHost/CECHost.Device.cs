using System;
using System.Runtime.InteropServices;

namespace PELLELIO.ECHost
{
	public partial class CECHost
	{
		//##Documentation
		//## Opens the port with the serial settings stored by the other Open overloads; > 0 when the port opened.
		public unsafe int Open(uint dwPort, int usesSimulator)
		{
			Close();
			m_dwPort = dwPort;
			m_SNID = 0;
			m_SN = "";
			m_HWInfoWord = 0;
			m_ctx = Module1.EnergyCamHost_Open(dwPort, m_dwBaud, m_dwParity, m_dwStopbit, m_dwSlaveAddress, m_bModbusWakeup, usesSimulator);
			return m_ctx != null ? (int)dwPort : 0;
		}

		public unsafe int GetPCBVersion()
		{
			int infoWord = 0;
			int iRet = Module1.EnergyCamHost_GetPCBVersion(m_ctx, ref infoWord);
			if (iRet >= 0)
				m_HWInfoWord = infoWord;
			return iRet;
		}

		public unsafe int GetManufacturerIdentification()
		{
			return Module1.EnergyCamHost_GetManufacturerIdentification(m_ctx);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsAppTypeCollector()
		{
			return 0x400 == Module1.EnergyCamHost_GetAppType(m_ctx);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsAppTypeSensor()
		{
			return 0x100 == Module1.EnergyCamHost_GetAppType(m_ctx);
		}

		/// <summary>Reads the device's 64-bit id and keeps it in m_SNID; 0 when no device answers.</summary>
		public unsafe long GetSerialID()
		{
			m_SNID = Module1.EnergyCamHost_GetSerialID(m_ctx);
			return m_SNID;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsCableVersion()
		{
			return 0 != Module1.EnergyCamHost_IsCableVersion(m_ctx);
		}

		/// <summary>&gt; 0 when the version was read.</summary>
		public unsafe int GetSoftwareVersion(ref int major, ref int minor, ref int build)
		{
			if (0 != Module1.EnergyCamHost_GetSoftwareVersion(m_ctx, ref major, ref minor, ref build))
				return 0;
			m_FirmwareVersion = build;
			return 1;
		}

		/// <summary>!= 0 when the bootloader version was read.</summary>
		public unsafe int GetBLSoftwareVersion(ref int major, ref int build)
		{
			return 0 == Module1.EnergyCamHost_GetBLSoftwareVersion(m_ctx, ref major, ref build) ? 1 : 0;
		}

		/// <summary>0 T2, 1 S2, 2 Q2.</summary>
		public unsafe uint GetSAFirmwareType()
		{
			return (uint)Module1.EnergyCamHost_GetSAFirmwareType(m_ctx);
		}
	}
}
