// STAND-IN: the meter-reader side of the native host and a simulated meter reader in front of a meter.
// It keeps identity, versions, every configuration block, the status of the current action, the last
// reading, picture counters, the last 80 x 320 YUV image, logger samples and the firmware image it received.
// An action (reading, installation, calibration) runs for ActionTime and completes at the next query after that.
// Once installed it also takes a counted reading by itself every ReadingPeriod minutes (ECWin's listen mode waits for these).
// The meter in front of the camera shows MeterDigits + MeterDecimals digits and moves on by Consumption
// (thousandths) before each counted reading; a reading shows MeterDecimals decimals. Firmware images carry
// "SAIMG<type as 4 hex digits>:<major>.<minor>.<build>", optionally followed by the radio type ":T2", ":S2" or ":Q2".
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PELLELIO.ECHost;

namespace PELLELIO
{
	public static unsafe partial class Module1
	{
		/// <summary>The meter reader or collector on the port, for tests that need to reach into the device; null before the first open.</summary>
		public static EnergyCamDevice MeterOnPort(uint port)
		{
			lock (Lock)
			{
				EnergyCamDevice dev;
				return EnergyCams.TryGetValue(port, out dev) ? dev : null;
			}
		}

		/// <summary>The device behind ctx, with a due action completed; null when nothing answers.</summary>
		static EnergyCamDevice Meter(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Device(ctx);
			if (dev != null)
				dev.Advance();
			return dev;
		}

		/// <summary>Reads the device's field into value, or writes value into it.</summary>
		static void Xfer<T>(int write, ref T field, ref T value)
		{
			if (write != 0)
				field = value;
			else
				value = field;
		}

		public static int EnergyCamHost_GetProtocolVersion(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Meter(ctx);
			return dev == null ? -1 : dev.ProtocolVersion;
		}

		public static int EnergyCamHost_GetExpIfType(EnergyCamHost_ContextPrivate* ctx, ref uint sensorIfNumber, ref uint ifType)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			sensorIfNumber = dev.SensorIfNumber;
			ifType = dev.ExpIfType;
			return 0;
		}

		/// <summary>1 when the device tunnels the full protocol through wired M-Bus, 0 when not, -1 without a device.</summary>
		public static int EnergyCamHost_IsMBUSTunnelActive(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Meter(ctx);
			return dev == null ? -1 : (dev.MBusTunnel ? 1 : 0);
		}

		/// <summary>The device goes to sleep; an ongoing action is not interrupted (ECWin sends this after every poll).</summary>
		public static int EnergyCamHost_ActionPowerDown(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			if (dev.Action == EnergyCamDevice.NoAction)
				dev.Status = 1;
			return 0;
		}

		public static int EnergyCamHost_GetButtonCount(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Meter(ctx);
			return dev == null ? -1 : dev.ButtonCount;
		}

		// ---- configuration blocks: write != 0 stores the values, else they are read back ----

		public static int EnergyCamHost_ActionGetSetOMSConfig(EnergyCamHost_ContextPrivate* ctx, ref byte deviceType, ref bool useIdReg, ref uint idReg, ref bool manInst, ref bool encrypt, ref bool rfEnabled, ref bool omsEnabled, ref byte packetType, ref uint obis, ref uint txPeriod, int write)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Xfer(write, ref dev.DeviceType, ref deviceType);
			Xfer(write, ref dev.UseIdReg, ref useIdReg);
			Xfer(write, ref dev.IdReg, ref idReg);
			Xfer(write, ref dev.ManInst, ref manInst);
			Xfer(write, ref dev.Encrypt, ref encrypt);
			Xfer(write, ref dev.RfEnabled, ref rfEnabled);
			Xfer(write, ref dev.OMSEnabled, ref omsEnabled);
			Xfer(write, ref dev.PacketType, ref packetType);
			Xfer(write, ref dev.Obis, ref obis);
			Xfer(write, ref dev.TxPeriod, ref txPeriod);
			return 0;
		}

		public static int EnergyCamHost_ActionGetSetOCRConfigEx(EnergyCamHost_ContextPrivate* ctx, ref bool bDecimal, ref bool whiteBlack, ref bool decrement, ref uint readingPeriod, ref uint maxInc, ref uint maxIncPerHour, ref uint debugMode, int write)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Xfer(write, ref dev.Decimal, ref bDecimal);
			Xfer(write, ref dev.WhiteBlack, ref whiteBlack);
			Xfer(write, ref dev.Decrement, ref decrement);
			Xfer(write, ref dev.ReadingPeriod, ref readingPeriod);
			Xfer(write, ref dev.MaxInc, ref maxInc);
			Xfer(write, ref dev.MaxIncPerHour, ref maxIncPerHour);
			Xfer(write, ref dev.DebugMode, ref debugMode);
			return 0;
		}

		public static int EnergyCamHost_ActionGetSetOCRInstallConfig(EnergyCamHost_ContextPrivate* ctx, ref bool smart, ref bool manual, ref bool autoReboot, ref bool autoForce, ref bool upsideDown, ref uint numDigits, ref uint numDigitsDecimal, ref bool usePresetInt, ref uint presetOCR, ref uint presetFirstDigit, ref uint presetHighDigitsFreeRun, int write)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Xfer(write, ref dev.SmartInstall, ref smart);
			Xfer(write, ref dev.ManualInstall, ref manual);
			Xfer(write, ref dev.AutoInstallReboot, ref autoReboot);
			Xfer(write, ref dev.AutoInstallForce, ref autoForce);
			Xfer(write, ref dev.UpsideDown, ref upsideDown);
			Xfer(write, ref dev.NumDigits, ref numDigits);
			Xfer(write, ref dev.NumDigitsDecimal, ref numDigitsDecimal);
			Xfer(write, ref dev.UsePresetInt, ref usePresetInt);
			Xfer(write, ref dev.PresetOCR, ref presetOCR);
			Xfer(write, ref dev.PresetFirstDigit, ref presetFirstDigit);
			Xfer(write, ref dev.PresetHighDigitsFreeRun, ref presetHighDigitsFreeRun);
			return 0;
		}

		public static int EnergyCamHost_ActionGetSetOCRInstallConfigMeter(EnergyCamHost_ContextPrivate* ctx, ref uint reducedWindowWidth, ref uint specialMeter, int write)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Xfer(write, ref dev.ReducedWindowWidth, ref reducedWindowWidth);
			Xfer(write, ref dev.SpecialMeter, ref specialMeter);
			return 0;
		}

		public static int EnergyCamHost_ActionGetSetArticleConfig(EnergyCamHost_ContextPrivate* ctx, ref uint article, int write)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Xfer(write, ref dev.Article, ref article);
			return 0;
		}

		public static int EnergyCamHost_ActionGetSetOEMConfig(EnergyCamHost_ContextPrivate* ctx, ref uint oem, int write)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Xfer(write, ref dev.OEM, ref oem);
			return 0;
		}

		public static int EnergyCamHost_ActionGetSetCSPKeyTimeBase(EnergyCamHost_ContextPrivate* ctx, ref uint timeBase, int write)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Xfer(write, ref dev.CSPKeyTimeBase, ref timeBase);
			return 0;
		}

		/// <summary>
		/// fwUpdatePort is only reported: whether the device is reached through its firmware-update port.
		/// Written settings take effect at the next open: the device answers only at them (AnswersAt).
		/// </summary>
		public static int EnergyCamHost_ActionGetSetInterfaceConfig(EnergyCamHost_ContextPrivate* ctx, ref bool autoPowerdown, ref uint baud, ref bool protIsModbus, ref uint slave, ref uint parity, ref uint stopbit, ref bool fwUpdatePort, int write)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Xfer(write, ref dev.AutoPowerdown, ref autoPowerdown);
			Xfer(write, ref dev.Baud, ref baud);
			Xfer(write, ref dev.ProtIsModbus, ref protIsModbus);
			Xfer(write, ref dev.Slave, ref slave);
			Xfer(write, ref dev.Parity, ref parity);
			Xfer(write, ref dev.Stopbit, ref stopbit);
			fwUpdatePort = dev.FWUpdatePort;
			return 0;
		}

		/// <summary>
		/// Reading: activate, start, hasData, samples, run. Writing: activate asks for activation with key (LoggerKey:
		/// the CRC-16 over its id's low 32 bits as 8 bytes and LoggerBuild as 4 bytes, least significant
		/// first), start runs or stops logging (off to on begins a new run), setStartupTime restarts the log
		/// from now, clearing it; the other values are not written. 0, -1 feature off, -2 start without
		/// activation, LOGGERISACTIVE when asked to activate an active logger or with a wrong key.
		/// </summary>
		public static int EnergyCamHost_ActionGetSetOCRLogger(EnergyCamHost_ContextPrivate* ctx, ref bool activate, int key, ref bool start, int setStartupTime, ref bool hasData, ref uint samples, ref uint run, int write)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null || !dev.LoggerFeature)
				return -1;
			if (write == 0)
			{
				activate = dev.LoggerActive;
				start = dev.LoggerRunning;
				hasData = dev.LoggerMemory.Count > 0;
				samples = (uint)(dev.LoggerMemory.Count / EnergyCamDevice.LoggerRecord);
				run = dev.LoggerRun;
				return 0;
			}
			if (activate && (dev.LoggerActive || key != dev.LoggerKey()))
				return (int)ModbusErrors.LOGGERISACTIVE;
			if (start && !activate && !dev.LoggerActive)
				return -2;
			dev.LoggerActive |= activate;
			if (setStartupTime != 0)
			{
				dev.LoggerMemory.Clear();
				dev.LoggerCrc = 0;
			}
			if (start && !dev.LoggerRunning)
				dev.LoggerRun++;
			dev.LoggerRunning = start;
			return 0;
		}

		/// <summary>Copies the logger memory (12-byte records) and its CRC-16 (2 bytes, least significant first) into buffer; the number of bytes, -1 without a device.</summary>
		public static int EnergyCamHost_ReadOCRLogger(EnergyCamHost_ContextPrivate* ctx, byte* buffer, int size)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			List<byte> data = new List<byte>(dev.LoggerMemory);
			data.Add((byte)dev.LoggerCrc);
			data.Add((byte)(dev.LoggerCrc >> 8));
			int n = Math.Min(size, data.Count);
			for (int i = 0; i < n; i++)
				buffer[i] = data[i];
			return n;
		}

		/// <summary>Detail as zero-terminated text: 0 own wM-Bus address (manufacturer, ident, version, device type in hex), 1 collector address, 2 key ("0x" + 32 hex digits); -2 other index.</summary>
		public static int EnergyCamHost_GetOMSDetails(EnergyCamHost_ContextPrivate* ctx, int index, sbyte* buffer, int size)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			string text;
			if (index == 0)
				text = dev.OMSAddress(dev.MeterIdent, dev.DeviceType);
			else if (index == 1)
				text = dev.CollectorAddress;
			else if (index == 2)
				text = "0x" + BitConverter.ToString(dev.OMSKey).Replace("-", "");
			else
				return -2;
			int n = Math.Min(text.Length, size - 1);
			for (int i = 0; i < n; i++)
				buffer[i] = (sbyte)text[i];
			buffer[n] = 0;
			return 0;
		}

		// ---- actions and their results ----

		/// <summary>status: 0 invalid, 1 powerdown, 2 action ongoing, 3 action OK, 4 action failed.</summary>
		public static int EnergyCamHost_GetStatus(EnergyCamHost_ContextPrivate* ctx, ref int status)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			status = dev.Status;
			return 0;
		}

		/// <summary>counted: the reading is a meter reading (the meter moves on, the logger records it), not a trial one.</summary>
		public static int EnergyCamHost_ActionOCR(EnergyCamHost_ContextPrivate* ctx, int counted)
		{
			return Start(ctx, EnergyCamDevice.OCRAction, counted != 0);
		}

		public static int EnergyCamHost_ActionOCRInstallation(EnergyCamHost_ContextPrivate* ctx, int withLogging, int realign, int offset)
		{
			return Start(ctx, EnergyCamDevice.InstallAction, false);
		}

		public static int EnergyCamHost_ActionOCRCalibration(EnergyCamHost_ContextPrivate* ctx, int withLogging)
		{
			return Start(ctx, EnergyCamDevice.CalibAction, false);
		}

		static int Start(EnergyCamHost_ContextPrivate* ctx, int action, bool counted)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			dev.Action = action;
			dev.Counted = counted;
			dev.ActionDue = DateTime.UtcNow + EnergyCamDevice.ActionTime;
			dev.Status = 2;
			return 0;
		}

		public static int EnergyCamHost_ActionOCRAbort(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			if (dev.Action != EnergyCamDevice.NoAction)
			{
				dev.Action = EnergyCamDevice.NoAction;
				dev.Status = 4;
			}
			return 0;
		}

		/// <summary>0xFFFD ongoing, 0xFFFE not installed, else (digits &lt;&lt; 8) | decimals.</summary>
		public static int EnergyCamHost_GetResultInstallation(EnergyCamHost_ContextPrivate* ctx, ref int result)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			result = dev.Action == EnergyCamDevice.InstallAction || dev.Action == EnergyCamDevice.CalibAction ? 0xFFFD : dev.InstallResult;
			return 0;
		}

		/// <summary>0xFFFD ongoing, 0xFFFE no reading yet, 0xFFFF the last reading failed, 1 a valid reading.</summary>
		public static int EnergyCamHost_GetResultOCRValid(EnergyCamHost_ContextPrivate* ctx, ref int result)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			result = dev.Action != EnergyCamDevice.NoAction ? 0xFFFD : dev.ReadingValid;
			return 0;
		}

		/// <summary>0xFFFD ongoing, 0xFFFE not done (no installation with the radio on), 0xFFFC timeout (no collector answered), 1 a collector took the meter.</summary>
		public static int EnergyCamHost_GetResultOMSInstallation(EnergyCamHost_ContextPrivate* ctx, ref int result)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			result = dev.Action == EnergyCamDevice.InstallAction ? 0xFFFD : dev.OMSInstallResult;
			return 0;
		}

		/// <summary>Writes the digits of the last valid reading (no decimal point) as a zero-terminated ASCII string; their number, 0 without a valid reading, -1 without a device.</summary>
		public static int EnergyCamHost_GetResultOCR(EnergyCamHost_ContextPrivate* ctx, sbyte* buffer, int size)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			if (dev.ReadingValid != 1)
				return 0;
			long value = dev.Reading;
			for (int i = dev.MeterDecimals; i < 3; i++)
				value /= 10;
			string digits = value.ToString(new string('0', dev.MeterDigits + dev.MeterDecimals));
			int n = Math.Min(digits.Length, size - 1);
			for (int i = 0; i < n; i++)
				buffer[i] = (sbyte)digits[i];
			buffer[n] = 0;
			return n;
		}

		/// <summary>Last reading as integer part, thousandths, scaling 3, red (decimal) digits with 0x8000 when mounted upside down, white (integer) digits.</summary>
		public static int EnergyCamHost_GetResultOCRInt(EnergyCamHost_ContextPrivate* ctx, ref int integer, ref int fraction, ref int scaling, ref int red, ref int white)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			integer = (int)(dev.Reading / 1000);
			fraction = (int)(dev.Reading % 1000);
			scaling = 3;
			red = dev.MeterDecimals | (dev.UpsideDown ? 0x8000 : 0);
			white = dev.MeterDigits;
			return 0;
		}

		/// <summary>0xGGII: gain code of the camera, inverse 1 for white-on-black digits.</summary>
		public static int EnergyCamHost_GetResultOCRGI(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Meter(ctx);
			return dev == null ? -1 : (dev.Gain << 8) | (dev.WhiteBlack ? 1 : 0);
		}

		/// <summary>Digits read validly and reliably in the last reading.</summary>
		public static int EnergyCamHost_GetResultOCRQuality(EnergyCamHost_ContextPrivate* ctx, ref int valid, ref int reliable)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			valid = reliable = dev.ReadingValid == 1 ? dev.MeterDigits + dev.MeterDecimals : 0;
			return 0;
		}

		public static int EnergyCamHost_GetResultOCRStat(EnergyCamHost_ContextPrivate* ctx, ref int pictureCounter, ref int digits)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			pictureCounter = (int)dev.PictureCount;
			digits = dev.InstallResult == 0xFFFE ? 0 : dev.MeterDigits + dev.MeterDecimals;
			return 0;
		}

		public static int EnergyCamHost_GetResultOCRTime(EnergyCamHost_ContextPrivate* ctx, ref uint utc)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			utc = dev.ReadingTime;
			return 0;
		}

		public static int EnergyCamHost_GetFlashStatus(EnergyCamHost_ContextPrivate* ctx, ref int status)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			status = dev.FlashStatus;
			return 0;
		}

		// ---- pictures ----

		public static int EnergyCamHost_GetCapPictureCount(EnergyCamHost_ContextPrivate* ctx, ref uint count)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			count = dev.CapPictureCount;
			return 0;
		}

		public static int EnergyCamHost_GetPictureCount(EnergyCamHost_ContextPrivate* ctx, ref uint count)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			count = dev.PictureCount;
			return 0;
		}

		/// <summary>The host has copied the captured image: the camera is free and takes its next (uncaptured) picture.</summary>
		public static int EnergyCamHost_BMPCopyDone(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			dev.PictureCount++;
			return 0;
		}

		/// <summary>Copies the last captured 80 x 320 image (Y rows, then interleaved U/V rows) and its picture number.</summary>
		public static int EnergyCamHost_GetImage(EnergyCamHost_ContextPrivate* ctx, byte* yuv, int size, ref uint pictureNumber)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			for (int i = 0; i < Math.Min(size, dev.Image.Length); i++)
				yuv[i] = dev.Image[i];
			pictureNumber = dev.CapPictureCount;
			return 0;
		}

		// ---- firmware update: start, blocks, end ----

		public static int EnergyCamHost_FWUpdateStart(EnergyCamHost_ContextPrivate* ctx, int imageType, int length)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			dev.FirmwareImageType = imageType;
			dev.FirmwareImage = new List<byte>(length);
			return 0;
		}

		/// <summary>One block of the image; takes BlockTime on the line.</summary>
		public static int EnergyCamHost_FWUpdateWrite(EnergyCamHost_ContextPrivate* ctx, byte* data, int length)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Thread.Sleep(EnergyCamDevice.BlockTime);
			for (int i = 0; i < length; i++)
				dev.FirmwareImage.Add(data[i]);
			return 0;
		}

		/// <summary>
		/// The device takes the received image: a bootloader (1) or application (0x100) image sets the versions it
		/// carries; a radio type after the version (":T2", ":S2", ":Q2") becomes the firmware type.
		/// </summary>
		public static int EnergyCamHost_FWUpdateEnd(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Meter(ctx);
			if (dev == null)
				return -1;
			Match v = Regex.Match(Encoding.ASCII.GetString(dev.FirmwareImage.ToArray()), "SAIMG" + dev.FirmwareImageType.ToString("X4") + @":(\d+)\.(\d+)\.(\d+)(:[TSQ]2)?");
			if (!v.Success)
				return -2;
			int major = int.Parse(v.Groups[1].Value), minor = int.Parse(v.Groups[2].Value), build = int.Parse(v.Groups[3].Value);
			if (dev.FirmwareImageType == 1 || dev.FirmwareImageType == 4)
			{
				dev.BLMajor = major;
				dev.BLBuild = build;
			}
			else
			{
				dev.Major = major;
				dev.Minor = minor;
				dev.Build = build;
			}
			if (v.Groups[4].Success)
				dev.FirmwareType = (uint)"TSQ".IndexOf(v.Groups[4].Value[1]);
			return 0;
		}
	}

	public partial class EnergyCamDevice
	{
		public const int NoAction = 0, OCRAction = 1, InstallAction = 2, CalibAction = 3;
		// logger keys are made for this build (GetDataLoggerBuild in ECSN and ECWin), whatever firmware runs
		public const int LoggerRecord = 12, LoggerCapacity = 2000, LoggerBuild = 13693;
		public static readonly TimeSpan ActionTime = TimeSpan.FromMilliseconds(150);
		public const int BlockTime = 5;

		// identity and interfaces
		public int ProtocolVersion = 0x0103;
		public uint SensorIfNumber = 1, ExpIfType = 0;
		public bool MBusTunnel = true;
		public int ButtonCount;

		// configuration blocks
		public byte DeviceType = 2, PacketType;
		public bool UseIdReg, ManInst, Encrypt, RfEnabled, OMSEnabled;
		public uint IdReg, Obis, TxPeriod = 15;
		public bool Decimal = true, WhiteBlack, Decrement;
		public uint ReadingPeriod = 15, MaxInc, MaxIncPerHour, DebugMode;
		public bool SmartInstall = true, ManualInstall, AutoInstallReboot, AutoInstallForce, UpsideDown, UsePresetInt;
		public uint NumDigits, NumDigitsDecimal, PresetOCR, PresetFirstDigit, PresetHighDigitsFreeRun;
		public uint ReducedWindowWidth, SpecialMeter, Article, OEM, CSPKeyTimeBase;
		public bool AutoPowerdown = true, ProtIsModbus = true, FWUpdatePort;
		// a new device answers at the settings the programs connect with by default: 115200 Modbus, 8E1, slave 1
		public uint Baud = 115200, Slave = 1, Parity, Stopbit;
		public byte[] OMSKey = new byte[16];
		public string CollectorAddress = "";

		// the meter in front of the camera
		public int MeterDigits = 6, MeterDecimals = 3;
		public long MeterValue = 12345678, Consumption = 1250;

		// current action and its results
		public int Status = 1, Action;
		public bool Counted;
		public DateTime ActionDue, LastAction;
		public int InstallResult = 0xFFFE, OMSInstallResult = 0xFFFE, ReadingValid = 0xFFFE;
		public long Reading;
		public uint ReadingTime;
		public int Gain = 3, FlashStatus;

		// pictures: every one the camera takes, and those captured into Image
		public uint PictureCount, CapPictureCount;
		public readonly byte[] Image = new byte[80 * 320 * 2];

		// logger
		public bool LoggerFeature = true, LoggerActive, LoggerRunning;
		public uint LoggerRun;
		public readonly List<byte> LoggerMemory = new List<byte>();
		public ushort LoggerCrc;

		// firmware image received
		public List<byte> FirmwareImage;
		public int FirmwareImageType;

		/// <summary>The key the logger is activated with: the one ECSN makes, CalcLoggerCRC(id, LoggerBuild).</summary>
		public ushort LoggerKey()
		{
			byte[] data = new byte[12];
			BitConverter.GetBytes(SerialID & 0xFFFFFFFFL).CopyTo(data, 0);
			BitConverter.GetBytes(LoggerBuild).CopyTo(data, 8);
			return Crc16(0, data);
		}

		/// <summary>CRC-16 as the host computes it (CalcCrc16), continued from crc.</summary>
		public static ushort Crc16(ushort crc, IEnumerable<byte> data)
		{
			foreach (byte b in data)
			{
				ushort t = (ushort)((crc >> 8) ^ b);
				t ^= (ushort)(t >> 4);
				t ^= (ushort)(t >> 2);
				t ^= (ushort)(t >> 1);
				crc = (ushort)((crc << 8) ^ t ^ (t << 15) ^ (t << 2));
			}
			return crc;
		}

		/// <summary>Completes the running action once its time is up; an installed device reads by itself every ReadingPeriod minutes.</summary>
		public void Advance()
		{
			if (Action == NoAction && InstallResult != 0xFFFE && ReadingPeriod > 0 && DateTime.UtcNow >= LastAction.AddMinutes(ReadingPeriod))
			{
				Action = OCRAction;
				Counted = true;
				ActionDue = DateTime.UtcNow;
			}
			if (Action == NoAction || DateTime.UtcNow < ActionDue)
				return;
			int action = Action;
			Action = NoAction;
			LastAction = DateTime.UtcNow;
			TakePicture();
			if (action == InstallAction)
			{
				InstallResult = (MeterDigits << 8) | MeterDecimals;
				OMSInstallResult = RfEnabled ? Module1.InstallAtCollector(this) : 0xFFFE;
			}
			if (InstallResult == 0xFFFE)
			{
				ReadingValid = 0xFFFF;
				Status = 4;
				return;
			}
			if (Counted)
				MeterValue += Consumption;
			// a reading is what the meter shows: its value (thousandths) cut to MeterDecimals
			long hidden = (long)Math.Pow(10, 3 - MeterDecimals);
			Reading = MeterValue / hidden * hidden;
			ReadingTime = Clock();
			ReadingValid = 1;
			Status = 3;
			if (Counted && LoggerRunning && LoggerMemory.Count < LoggerCapacity * LoggerRecord)
			{
				List<byte> record = new List<byte>(BitConverter.GetBytes(ReadingTime));
				record.AddRange(BitConverter.GetBytes((uint)(Reading / 1000)));
				record.AddRange(BitConverter.GetBytes((ushort)(Reading % 1000)));
				record.AddRange(BitConverter.GetBytes((ushort)LoggerRun));
				LoggerMemory.AddRange(record);
				LoggerCrc = Crc16(LoggerCrc, record);
			}
		}

		/// <summary>The camera takes a picture and captures it: a grey ramp that moves with the picture number.</summary>
		void TakePicture()
		{
			PictureCount++;
			CapPictureCount++;
			for (int y = 0; y < 80; y++)
				for (int x = 0; x < 320; x++)
				{
					Image[y * 320 + x] = (byte)(x + y + PictureCount * 16);
					Image[(80 + y) * 320 + x] = 128;
				}
		}
	}
}
