using System;
using System.Runtime.InteropServices;

namespace PELLELIO.ECHost
{
	// The meter reader's configuration, actions and results. Unless said otherwise a member returns
	// 0 OK, -1 no answer (also without an open port), -2 fatal; the get/set members read the device's
	// block into the ref arguments, or write them when the last argument is true.
	public partial class CECHost
	{
		public unsafe int GetProtocolVersion()
		{
			return Module1.EnergyCamHost_GetProtocolVersion(m_ctx);
		}

		public unsafe int GetExpIfType(ref uint sensorIfNumber, ref uint ifType)
		{
			return Module1.EnergyCamHost_GetExpIfType(m_ctx, ref sensorIfNumber, ref ifType);
		}

		/// <summary>True when the full protocol runs through wired M-Bus.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsMBUSTunnelActive()
		{
			return 1 == Module1.EnergyCamHost_IsMBUSTunnelActive(m_ctx);
		}

		public unsafe int ActionPowerDown()
		{
			return Module1.EnergyCamHost_ActionPowerDown(m_ctx);
		}

		/// <summary>How often the device's button was pressed; -1 no answer.</summary>
		public unsafe int GetButtonCount()
		{
			return Module1.EnergyCamHost_GetButtonCount(m_ctx);
		}

		public unsafe int ActionGetSetOMSConfig(ref byte deviceType, ref bool useIdReg, ref uint idReg, ref bool manInst, ref bool encrypt, ref bool rfEnabled, ref bool omsEnabled, ref byte packetType, ref uint obis, ref uint txPeriod, bool write)
		{
			return Module1.EnergyCamHost_ActionGetSetOMSConfig(m_ctx, ref deviceType, ref useIdReg, ref idReg, ref manInst, ref encrypt, ref rfEnabled, ref omsEnabled, ref packetType, ref obis, ref txPeriod, write ? 1 : 0);
		}

		public unsafe int ActionGetSetOCRConfigEx(ref bool bDecimal, ref bool bWB, ref bool bDecrement, ref uint readingPeriod, ref uint maxInc, ref uint maxIncPerHour, ref uint debugMode, bool write)
		{
			return Module1.EnergyCamHost_ActionGetSetOCRConfigEx(m_ctx, ref bDecimal, ref bWB, ref bDecrement, ref readingPeriod, ref maxInc, ref maxIncPerHour, ref debugMode, write ? 1 : 0);
		}

		/// <summary>The first five values of the OCR configuration (older firmware's block), read only.</summary>
		public unsafe int ActionGetOCRConfig(ref bool bDecimal, ref bool bWB, ref bool bDecrement, ref uint readingPeriod, ref uint maxInc)
		{
			uint maxIncPerHour = 0, debugMode = 0;
			return ActionGetSetOCRConfigEx(ref bDecimal, ref bWB, ref bDecrement, ref readingPeriod, ref maxInc, ref maxIncPerHour, ref debugMode, false);
		}

		public unsafe int ActionGetSetArticleConfig(ref uint article, bool write)
		{
			return Module1.EnergyCamHost_ActionGetSetArticleConfig(m_ctx, ref article, write ? 1 : 0);
		}

		/// <summary>OEM company (0x200 = OEMConfig.CompanySpezialCSP).</summary>
		public unsafe int ActionGetSetOEMConfig(ref uint oem, bool write)
		{
			return Module1.EnergyCamHost_ActionGetSetOEMConfig(m_ctx, ref oem, write ? 1 : 0);
		}

		public unsafe int ActionGetSetCSPKeyTimeBase(ref uint timeBase, bool write)
		{
			return Module1.EnergyCamHost_ActionGetSetCSPKeyTimeBase(m_ctx, ref timeBase, write ? 1 : 0);
		}

		public unsafe int ActionGetSetOCRInstallConfig(ref bool smart, ref bool manual, ref bool autoReboot, ref bool autoForce, ref bool upsideDown, ref uint numDigits, ref uint numDigitsDecimal, ref bool usePresetInt, ref uint presetOCR, ref uint presetFirstDigit, ref uint presetHighDigitsFreeRun, bool write)
		{
			return Module1.EnergyCamHost_ActionGetSetOCRInstallConfig(m_ctx, ref smart, ref manual, ref autoReboot, ref autoForce, ref upsideDown, ref numDigits, ref numDigitsDecimal, ref usePresetInt, ref presetOCR, ref presetFirstDigit, ref presetHighDigitsFreeRun, write ? 1 : 0);
		}

		public unsafe int ActionGetSetOCRInstallConfigMeter(ref uint reducedWindowWidth, ref uint specialMeter, bool write)
		{
			return Module1.EnergyCamHost_ActionGetSetOCRInstallConfigMeter(m_ctx, ref reducedWindowWidth, ref specialMeter, write ? 1 : 0);
		}

		/// <summary>fwUpdatePort is only reported: true when the device is reached through its firmware-update port.</summary>
		public unsafe int ActionGetSetInterfaceConfig(ref bool autoPowerdown, ref uint baud, ref bool protIsModbus, ref uint slave, ref uint parity, ref uint stopbit, ref bool fwUpdatePort, bool write)
		{
			return Module1.EnergyCamHost_ActionGetSetInterfaceConfig(m_ctx, ref autoPowerdown, ref baud, ref protIsModbus, ref slave, ref parity, ref stopbit, ref fwUpdatePort, write ? 1 : 0);
		}

		/// <summary>
		/// Reading gives activated, running, holds data, number of samples and run counter. Writing
		/// activates with key when activate is set, starts or stops logging, and with setStartupTime
		/// restarts the log from now (clearing it); hasData, samples and run are not written.
		/// 0, -1 feature off, -2 wrong parameters (start without activation),
		/// ModbusErrors.LOGGERISACTIVE when the key is wrong or the logger is active already.
		/// </summary>
		public unsafe int ActionGetSetOCRLogger(ref bool activate, int key, ref bool start, bool setStartupTime, ref bool hasData, ref uint samples, ref uint run, bool write)
		{
			return Module1.EnergyCamHost_ActionGetSetOCRLogger(m_ctx, ref activate, key, ref start, setStartupTime ? 1 : 0, ref hasData, ref samples, ref run, write ? 1 : 0);
		}

		/// <summary>Index 0 own wM-Bus address, 1 collector address, 2 key ("0x" + 32 hex digits).</summary>
		public unsafe int GetOMSDetails(int index, ref string text)
		{
			sbyte* buffer = (sbyte*)Module1.malloc(64);
			int iRet = Module1.EnergyCamHost_GetOMSDetails(m_ctx, index, buffer, 64);
			if (0 == iRet)
				text = new string(buffer);
			Module1.free(buffer);
			return iRet;
		}

		/// <summary>status: 0 invalid, 1 powerdown, 2 action ongoing, 3 action OK, 4 action failed, 0xFFFF error.</summary>
		public unsafe int GetStatus(ref int status)
		{
			return Module1.EnergyCamHost_GetStatus(m_ctx, ref status);
		}

		/// <summary>Starts a reading; bCounted false is a trial reading that neither moves the meter value on nor goes into the logger.</summary>
		public unsafe int ActionOCR(bool bCounted)
		{
			return Module1.EnergyCamHost_ActionOCR(m_ctx, bCounted ? 1 : 0);
		}

		public unsafe int ActionOCRInstallation(bool withLogging, bool realign, bool offset)
		{
			return Module1.EnergyCamHost_ActionOCRInstallation(m_ctx, withLogging ? 1 : 0, realign ? 1 : 0, offset ? 1 : 0);
		}

		public unsafe int ActionOCRCalibration(bool withLogging)
		{
			return Module1.EnergyCamHost_ActionOCRCalibration(m_ctx, withLogging ? 1 : 0);
		}

		/// <summary>Stops the running action, which then counts as failed.</summary>
		public unsafe int ActionOCRAbort()
		{
			return Module1.EnergyCamHost_ActionOCRAbort(m_ctx);
		}

		/// <summary>result: 0xFFFD ongoing, 0xFFFE not installed, 0xFFFF error, else (digits &lt;&lt; 8) | decimals.</summary>
		public unsafe int GetResultInstallation(ref int result)
		{
			return Module1.EnergyCamHost_GetResultInstallation(m_ctx, ref result);
		}

		/// <summary>result: 0xFFFD ongoing, 0xFFFE no reading, 0xFFFF reading failed, else valid.</summary>
		public unsafe int GetResultOCRValid(ref int result)
		{
			return Module1.EnergyCamHost_GetResultOCRValid(m_ctx, ref result);
		}

		/// <summary>result: 0xFFFC timeout, 0xFFFD ongoing, 0xFFFE not done, 0xFFFF error, else installed.</summary>
		public unsafe int GetResultOMSInstallation(ref int result)
		{
			return Module1.EnergyCamHost_GetResultOMSInstallation(m_ctx, ref result);
		}

		/// <summary>
		/// The last reading as text; digits is the installation word ((digits &lt;&lt; 8) | decimals, or 0),
		/// which places the decimal point among the digits the device read: 0x0603 turns "012345678"
		/// into "012345.678". &gt; 0 (the text's length) when a reading was there.
		/// </summary>
		public unsafe int GetResultOCR(ref string reading, int digits)
		{
			sbyte* buffer = (sbyte*)Module1.malloc(32);
			int iRet = Module1.EnergyCamHost_GetResultOCR(m_ctx, buffer, 32);
			if (iRet > 0)
			{
				string sDigits = new string(buffer);
				int iInteger = digits >> 8, iDecimals = digits & 0xFF;
				if (iDecimals > 0 && iInteger + iDecimals == sDigits.Length)
					sDigits = sDigits.Substring(0, iInteger) + "." + sDigits.Substring(iInteger);
				reading = sDigits;
				iRet = sDigits.Length;
			}
			Module1.free(buffer);
			return iRet;
		}

		/// <summary>
		/// The last reading as integer part, fraction and its scaling (3: thousandths), then the red
		/// (decimal) digit count with 0x8000 set when mounted upside down, and the white digit count.
		/// </summary>
		public unsafe int GetResultOCRInt(ref int integer, ref int fraction, ref int scaling, ref int red, ref int white)
		{
			return Module1.EnergyCamHost_GetResultOCRInt(m_ctx, ref integer, ref fraction, ref scaling, ref red, ref white);
		}

		/// <summary>0xGGII: gain code in the high byte, inverse flag in the low one; -1 no answer.</summary>
		public unsafe int GetResultOCRGI()
		{
			return Module1.EnergyCamHost_GetResultOCRGI(m_ctx);
		}

		public unsafe int GetResultOCRQuality(ref int valid, ref int reliable)
		{
			return Module1.EnergyCamHost_GetResultOCRQuality(m_ctx, ref valid, ref reliable);
		}

		public unsafe int GetResultOCRStat(ref int pictureCounter, ref int digits)
		{
			return Module1.EnergyCamHost_GetResultOCRStat(m_ctx, ref pictureCounter, ref digits);
		}

		/// <summary>Time of the last reading, seconds since 1970-01-01 UTC.</summary>
		public unsafe int GetResultOCRTime(ref uint utc)
		{
			return Module1.EnergyCamHost_GetResultOCRTime(m_ctx, ref utc);
		}

		public unsafe int GetFlashStatus(ref int status)
		{
			return Module1.EnergyCamHost_GetFlashStatus(m_ctx, ref status);
		}

		/// <summary>Pictures captured into the device's image buffer.</summary>
		public unsafe int GetCapPictureCount(ref uint count)
		{
			return Module1.EnergyCamHost_GetCapPictureCount(m_ctx, ref count);
		}

		/// <summary>Pictures the camera took.</summary>
		public unsafe int GetPictureCount(ref uint count)
		{
			return Module1.EnergyCamHost_GetPictureCount(m_ctx, ref count);
		}

		/// <summary>Tells the device that its captured image was copied, so the camera goes on.</summary>
		public unsafe int BMPCopyDone()
		{
			return Module1.EnergyCamHost_BMPCopyDone(m_ctx);
		}
	}
}
