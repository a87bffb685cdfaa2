using System;
using System.Runtime.InteropServices;

namespace PELLELIO.ECHost
{
	public partial class CECHost : IDisposable
	{
		public int SAIDENTIFIER;
		//USER PROPERTIES
		private uint m_dwPort;
		private uint m_dwBaud;
		private uint m_dwParity;
		private uint m_dwStopbit;
		private uint m_dwSlaveAddress;
		private byte m_bModbusWakeup;
		private uint m_dwBuild;

		//INTERNAL PROPERTIES
		private unsafe EnergyCamHost_ContextPrivate* m_ctx;
		private unsafe EnergyCamHost_FWUpdateStatusPrivate* m_fwupdateStatus;
		private unsafe CLogger* m_MyEFMLogger;
		private uint m_MeterPresent;
		private uint m_MeterHasData;
		private unsafe byte* m_pCollectorBuffer;
		private string m_SN;
		private string m_XMLFilename;
		private string m_BMPDir;
		private string m_LastBMPFile;
		private Int64 m_SNID;
		private Int32 m_HWInfoWord;
		private Int32 m_FirmwareVersion;
		private Int64 m_SNIDoutofCalc;
		private byte m_bThreadsRunning;
		private uint m_dwTAUTimerinMin;
		private unsafe byte* m_pCollectorMeterdata;
		private Int32 m_CollectorMeterdataToken;
		public uint m_dwDeviceTask;
		public uint m_dwDeviceStatus;

		/// <summary>
		/// Allocates both collector buffers natively; cleanup() is the only place that frees them,
		/// so skipping Dispose leaks them.
		/// </summary>
		public unsafe CECHost(uint dwP, ref string pFile)
		{
			m_dwPort = dwP;
			m_dwBaud = 115200;
			m_dwBuild = 0;
			m_dwSlaveAddress = 1;
			m_bModbusWakeup = 1;
			m_ctx = null;
			m_fwupdateStatus = null;
			SAIDENTIFIER = 0x18BC;
			m_dwDeviceTask = 0;
			m_dwDeviceStatus = 0;
			m_SNID = 0;
			m_HWInfoWord = 0;
			m_FirmwareVersion = 0;
			m_SNIDoutofCalc = 0;
			m_bThreadsRunning = 1;
			m_dwTAUTimerinMin = 15;
			m_pCollectorBuffer = (byte*)Module1.malloc(1024);
			m_pCollectorMeterdata = (byte*)Module1.malloc(34);
			m_CollectorMeterdataToken = 0;
			m_XMLFilename = "";
			m_SN = "";
			m_BMPDir = "";
			m_LastBMPFile = "";
		}

		/// <summary>
		/// Unlike the port overload, this also zeroes the meter bitmasks; both set the BMP paths to
		/// empty, so BrowseToLastBMP has a string to read.
		/// </summary>
		public unsafe CECHost()
		{
			m_dwPort = 0;
			m_dwBaud = 115200;
			m_dwSlaveAddress = 1;
			m_bModbusWakeup = 1;
			m_dwBuild = 0;
			m_ctx = null;
			m_fwupdateStatus = null;
			SAIDENTIFIER = 0x18BC;
			m_dwDeviceTask = 0;
			m_dwDeviceStatus = 0;
			m_SNID = 0;
			m_HWInfoWord = 0;
			m_FirmwareVersion = 0;
			m_SNIDoutofCalc = 0;
			m_bThreadsRunning = 1;
			m_dwTAUTimerinMin = 15;

			m_MeterPresent = 0;
			m_MeterHasData = 0;

			m_pCollectorBuffer = (byte*)Module1.malloc(1024);
			m_pCollectorMeterdata = (byte*)Module1.malloc(34);
			m_CollectorMeterdataToken = 0;
			m_XMLFilename = "";
			m_SN = "";
			m_BMPDir = "";
			m_LastBMPFile = "";
		}

		/// <summary>
		/// Closes m_ctx and frees the collector buffers, clearing the member pointers so a second
		/// call frees nothing again.
		/// </summary>
		private unsafe void cleanup()
		{
			m_dwPort = 0;
			m_dwBaud = 115200;
			m_dwSlaveAddress = 1;
			m_bModbusWakeup = 1;
			m_dwBuild = 0;
			if (m_ctx != null)
				Module1.EnergyCamHost_Close(m_ctx);
			m_ctx = null;
			m_fwupdateStatus = null;
			SAIDENTIFIER = 0x18BC;
			if (m_pCollectorBuffer != null)
				Module1.free(m_pCollectorBuffer);
			m_pCollectorBuffer = null;
			if (m_pCollectorMeterdata != null)
				Module1.free(m_pCollectorMeterdata);
			m_pCollectorMeterdata = null;
		}

		//##ModelId=5E531DC100C9
		//##Documentation
		//## Opens the selected communication interface for communication with the meter.
		public int Open(uint dwPort, uint dwBaudrate, uint dwParity, uint dwStopbit, uint dwSlaveAddress, [MarshalAs(UnmanagedType.U1)] bool bModbusWakeup, int usesSimulator)
		{
			m_dwPort = dwPort;
			m_dwBaud = dwBaudrate;
			m_dwParity = dwParity;
			m_dwStopbit = dwStopbit;
			m_dwSlaveAddress = dwSlaveAddress;
			m_bModbusWakeup = Convert.ToByte(bModbusWakeup);
			// Stores every serial setting before delegating, so the shared Open overload reads
			// them from the fields rather than from parameters.
			return Open(dwPort, usesSimulator);
		}

		public int Open(uint dwPort, uint dwBaudrate, uint dwParity, uint dwStopbit, uint dwSlaveAddress, int usesSimulator)
		{
			m_dwPort = dwPort;
			m_dwBaud = dwBaudrate;
			m_dwParity = dwParity;
			m_dwStopbit = dwStopbit;
			m_dwSlaveAddress = dwSlaveAddress;
			// This overload always turns the Modbus wakeup on.
			m_bModbusWakeup = 1;
			return Open(dwPort, usesSimulator);
		}
		//##ModelId=5E531DC500DA
		//##Documentation
		//## Closes the communication interface to the meter.
		public unsafe int Close()
		{
			// Clearing m_ctx after closing keeps a second Close from passing a closed context back
			// to the driver.
			if (m_ctx != null)
			{
				Module1.EnergyCamHost_Close(m_ctx);
				m_ctx = null;
			}
			m_dwPort = 0;
			return 0;
		}

		/// <summary>
		/// CRC-16 over DataLen bytes with a zero start value; DataLen 0 returns 0. Each byte is
		/// folded in with shifts rather than a table lookup.
		/// </summary>
		public unsafe UInt16 CalcCrc16(byte* Data, UInt16 DataLen)
		{
			UInt16 iTemp;
			UInt16 wCrc16 = 0;
			while (DataLen-- != 0)
			{
				// High byte of the running CRC XOR the next input byte; the three shift-XORs below
				// fold its parity into iTemp.
				iTemp = (UInt16)((wCrc16 >> 8) ^ (UInt16)(*Data++));
				iTemp ^= (UInt16)(iTemp >> 4);
				iTemp ^= (UInt16)(iTemp >> 2);
				iTemp ^= (UInt16)(iTemp >> 1);

				wCrc16 <<= 8;
				wCrc16 ^= (UInt16)(iTemp ^ (UInt16)(iTemp << 15) ^ (UInt16)(iTemp << 2));
			}
			return wCrc16;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool VerifyLoggerCRC(uint iLogger, uint iBuild)
		{
			return CalcLoggerCRC(5921062358855890432L, iBuild) == iLogger;
		}

		public int GetHWCode()
		{
			// The hardware info word is read lazily, so the first call may query the device
			// through GetPCBVersion.
			if (0 == m_HWInfoWord)
				GetPCBVersion();

			// Only the low five bits of the hardware code are returned, giving a range of 0 to 31.
			return Module1.EnergyCamHost_GetHardwareCode((byte)m_HWInfoWord) & 0x1F;
		}

		/// <summary>
		/// Reverses the 32 bits of In: bit 0 goes to bit 31, bit 1 to bit 30, and so on. Example: 1
		/// becomes int.MinValue.
		/// </summary>
		public int FlipBits(int In)
		{
			int iTemp;
			int i = 0;
			int iRet = 0;

			i = 0; iTemp = 31;
			do
			{
				if (0 != (In & (1 << i)))
					iRet |= 1 << iTemp;

				i++; iTemp -= 1;
			} while (-1 < iTemp);

			return iRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool StopFWUpdate()
		{
			EnergyCamHost_FWUpdateStatusPrivate* pFWStatus;
			// The STOP_REQUEST flag is polled once a second up to eleven times, so this can block
			// for about eleven seconds.
			int try1 = 10;
			bool bRet = false;

			pFWStatus = m_fwupdateStatus;
			if (pFWStatus != null)
			{
				Marshal.WriteByte((IntPtr)(&pFWStatus->STOP_REQUEST), 1);
				do
				{
					Module1.Sleep(1000);
				} while (try1-- > 0 && 0 == Marshal.ReadByte((IntPtr)(&m_fwupdateStatus->FINISHED)));
				// The status is deleted even if FINISHED never became set; the return value tells
				// the caller whether the stop completed.
				pFWStatus = m_fwupdateStatus;
				bRet = Marshal.ReadByte((IntPtr)(&pFWStatus->FINISHED)) != 0;

				//fixfor memoryleak
				Module1.delete(pFWStatus);
				m_fwupdateStatus = null;
			}
			return bRet;
		}

		/// <summary>
		/// Recursive square-and-multiply. The modulus fits in 32 bits, so halfPower*halfPower stays below 2^64
		/// and cannot overflow UInt64. x = 0 returns 1 without reducing by m.
		/// </summary>
		private UInt64 powmod_ulong(UInt32 b, UInt32 x, UInt32 m)
		{
			UInt64 halfPower;
			UInt64 res;

			if (0 == x)
				return 1;

			halfPower = powmod_ulong(b, x >> 1, m);
			if (1 == (x & 1))
				res = ((halfPower * halfPower) % m) * b % m;
			else
				res = ((halfPower * halfPower) % m);

			return res;
		}

		private UInt32 powmod(UInt32 b, UInt32 x, UInt32 m)
		{
			UInt64 res;

			res = powmod_ulong(b, x, m);
			return (UInt32)res;
		}

		private UInt32 Encrypt(UInt32 num)
		{
			UInt64 res;

			// The result is always below the modulus, so the cast to UInt32 loses nothing.
			res = powmod_ulong(num, 900548521, 3903239363);
			return (UInt32)res;
		}

		private UInt32 Decrypt(UInt32 encrypted)
		{
			UInt64 res;

			res = powmod_ulong(encrypted, 3163940785, 3903239363);
			return (UInt32)res;
		}

		/// <summary>
		/// Converts an 80-line, 320-pixel image into 4-byte R,G,B,0xFF pixels. The input holds 80 Y
		/// rows, then 80 rows of interleaved U/V at offset 80*320. pOutput must hold 80*320*4 =
		/// 102400 bytes.
		/// </summary>
		private unsafe void YUV2RGB32(byte* pOutput, byte* pInput)
		{
			int y, x;
			double Y, U, R, B, G, V;

			for (y = 0; y < 80; ++y)
			{
				// currwptr points at the B byte; R and G are written at -2 and -1. Row 1 starts at
				// 1280 + 2 = 1282.
				int currwptr = (y * (320 * (3 + 1))) + 2;
				byte* pUVptr = pInput + ((80 + y) * 320);
				byte* pYptr1 = pInput + (y * 320);
				for (x = 0; x < 320; ++x)
				{
					Y = *(pYptr1 + x);
					// Each even/odd pixel pair shares one U (at the even column) and one V (at the
					// odd column).
					U = *(pUVptr + (x & ~1)) - 128;
					V = *(pUVptr + (x | 0x1)) - 128;

					// The first 23 pixels of row 0 are written as grey from Y alone and skip the
					// colour terms.
					if ((0 == y) && (x <= 22))
					{
						R = ((uint)((Y <= 0) ? 0 : ((Y > 255) ? 255 : Y)) & 0xff);
						G = ((uint)((Y <= 0) ? 0 : ((Y > 255) ? 255 : Y)) & 0xff);
						B = ((uint)((Y <= 0) ? 0 : ((Y > 255) ? 255 : Y)) & 0xff);
					}
					else
					{
						R = ((uint)(((Y + U * 1.402) <= 0) ? 0 : (((Y + (U * 1.402)) > 255) ? 255 : (Y + (U * 1.402)))) & 0xff);
						G = ((uint)(((Y - V * 0.344 - U * 0.714) <= 0) ? 0 : (((Y - (V * 0.344) - (U * 0.714)) > 255) ? 255 : (Y - (V * 0.344) - (U * 0.714)))) & 0xff);
						B = ((uint)(((Y + V * 1.772) <= 0) ? 0 : (((Y + (V * 1.772)) > 255) ? 255 : (Y + (V * 1.772)))) & 0xff);
					}

					*(pOutput + currwptr - 2) = (byte)(((uint)(R)));
					*(pOutput + currwptr - 1) = (byte)(((uint)(G)));
					*(pOutput + currwptr) = (byte)(((uint)(B)));
					*(pOutput + currwptr + 1) = (byte)(0xff);
					currwptr += 4;
				}
			}
		}

		/// <summary>
		/// Searches for the zero-terminated Search string at each of Length start positions in Src.
		/// A match must end within Src+Length, and an empty Search matches at Src.
		/// </summary>
		private unsafe SByte* Mystrstr(SByte* Src, SByte* Search, Int32 Length)
		{
			SByte* pRef = Search;
			Int32 MaxLen, j, mf;
			SByte* pPointer;

			while (pRef[0] != 0)
				pRef++;
			MaxLen = (Int32)(pRef - Search);

			j = 0;
			pPointer = Src;

			while (j < Length)
			{
				for (mf = 0; mf < MaxLen && j + mf < Length && pPointer[mf] == Search[mf]; mf++) ;
				if (mf == MaxLen)
					return pPointer;
				pPointer++;
				j++;
			}

			return null;
		}

		public void Start()
		{
		}

		public int CollectorGetMaxDevices()
		{
			return 10;
		}

		/// <summary>
		/// Refreshes the list first, then counts the set bits among the low ten bits of
		/// m_MeterPresent, matching CollectorGetMaxDevices.
		/// </summary>
		public int CollectorGetNumDevices()
		{
			CollectorActionRefreshMeterList();
			int Idx = 0, iRet = 0;

			do
			{
				if ((m_MeterPresent & (1 << Idx)) != 0)
					iRet++;
				Idx++;
			} while (Idx < 10);

			return iRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool CollectorHasMeterData()
		{
			return Convert.ToBoolean(m_MeterHasData);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsMeterPresent(int Index)
		{
			// Index must be 0 to 31; C# masks shift counts, so 32 would test bit 0 again.
			return Convert.ToBoolean((m_MeterPresent & (uint)(1 << Index)));
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool BrowseToLastBMP(ref string result)
		{
			result = m_LastBMPFile;
			// Returns true only when the path is longer than five characters, so an empty path
			// reports no file.
			return m_LastBMPFile.Length > 5;
		}

		//<c#1.0>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
		{
			if (disposing)
				cleanup();
		} //</c#1.0>
		#region IDisposable Members
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
