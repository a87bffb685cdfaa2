// STAND-IN: the lost native half of the PELLELIO wrapper (Module1) and the devices it talks to.
// Nothing here is the real host: it keeps plain state per serial port so the library's own code runs.
// Which device answers on which port is read from the PELLELIO_DEVICES environment variable,
// e.g. "3=meter,4=collector,5=stick:51,6=printer" (stick ids 51 IMST, 38/39/83 AMBER, 128 ADEUNIS);
// a meter or collector may carry its id: "3=meter:0x1C2D3E4F5A6B7C8D". A port it does not name has nothing on it,
// nor has a port whose device would be the licensed logger dongle. A meter reader or collector answers only at
// the serial settings of its interface block.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using PELLELIO.ECHost;

namespace PELLELIO
{
	public struct EnergyCamHost_ContextPrivate
	{
		public uint Port;
		/// <summary>The device answers: the port was opened at the settings of its interface block.</summary>
		public bool Answers;
	}

	public struct EnergyCamHost_FWUpdateStatusPrivate
	{
		public byte STOP_REQUEST;
		public byte FINISHED;
	}

	public struct CLogger
	{
		public int Level;
	}

	public static unsafe partial class Module1
	{
		static readonly object Lock = new object();
		// devices keep their state while the program runs, like a device keeps it between opens
		static readonly Dictionary<uint, EnergyCamDevice> EnergyCams = new Dictionary<uint, EnergyCamDevice>();

		public static void* malloc(int size) { return (void*)Marshal.AllocHGlobal(size); }
		public static void free(void* p) { Marshal.FreeHGlobal((IntPtr)p); }
		public static void delete(void* p) { Marshal.FreeHGlobal((IntPtr)p); }
		public static void Sleep(int ms) { Thread.Sleep(ms); }

		/// <summary>What PELLELIO_DEVICES names on the port ("meter", "collector", "stick:51", ...), else null.</summary>
		public static string DeviceOnPort(uint port)
		{
			foreach (string entry in (Environment.GetEnvironmentVariable("PELLELIO_DEVICES") ?? "").Split(','))
			{
				string[] kv = entry.Split('=');
				uint p;
				if (kv.Length == 2 && uint.TryParse(kv[0].Trim(), out p) && p == port)
					return kv[1].Trim().ToLowerInvariant();
			}
			return null;
		}

		static EnergyCamDevice Device(EnergyCamHost_ContextPrivate* ctx)
		{
			if (ctx == null || !ctx->Answers)
				return null;
			lock (Lock)
			{
				EnergyCamDevice dev;
				return EnergyCams.TryGetValue(ctx->Port, out dev) ? dev : null;
			}
		}

		/// <summary>
		/// Opens the port; null when no meter reader or collector is there. The device answers only when
		/// the port is opened at the settings of its interface block (EnergyCamDevice.AnswersAt).
		/// </summary>
		public static EnergyCamHost_ContextPrivate* EnergyCamHost_Open(uint port, uint baud, uint parity, uint stopbit, uint slave, byte wakeup, int usesSimulator)
		{
			string what = DeviceOnPort(port);
			if (usesSimulator != 0 && what == null)
				what = "meter";
			if (what == null || !(what.StartsWith("meter") || what.StartsWith("collector")))
				return null;
			EnergyCamDevice dev;
			lock (Lock)
			{
				if (!EnergyCams.TryGetValue(port, out dev))
				{
					string[] parts = what.Split(':');
					long id = parts.Length > 1 ? Convert.ToInt64(parts[1], 16) : 0x5A00000000000000L + 0x10101L * port;
					// the licensed logger dongle is not simulated: a device whose feature passes the check is not there
					using (CECHost host = new CECHost())
						if (host.VerifyLoggerCRC(host.CalcLoggerCRC(id, EnergyCamDevice.LoggerBuild), EnergyCamDevice.LoggerBuild))
							return null;
					EnergyCams[port] = dev = new EnergyCamDevice(port, parts[0] == "collector", id);
				}
			}
			EnergyCamHost_ContextPrivate* ctx = (EnergyCamHost_ContextPrivate*)malloc(sizeof(EnergyCamHost_ContextPrivate));
			ctx->Port = port;
			ctx->Answers = dev.AnswersAt(baud, parity, stopbit, slave);
			return ctx;
		}

		public static void EnergyCamHost_Close(EnergyCamHost_ContextPrivate* ctx)
		{
			free(ctx);
		}

		/// <summary>The hardware code is the low byte of the hardware info word.</summary>
		public static int EnergyCamHost_GetHardwareCode(byte infoWord)
		{
			return infoWord;
		}

		/// <summary>Fills the hardware info word (PCB version in bits 8-15, hardware code in bits 0-7); returns the PCB version, -1 without a device.</summary>
		public static int EnergyCamHost_GetPCBVersion(EnergyCamHost_ContextPrivate* ctx, ref int infoWord)
		{
			EnergyCamDevice dev = Device(ctx);
			if (dev == null)
				return -1;
			infoWord = (dev.PCBVersion << 8) | dev.HWCode;
			return dev.PCBVersion;
		}

		public static int EnergyCamHost_GetManufacturerIdentification(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Device(ctx);
			return dev == null ? -1 : dev.Manufacturer;
		}

		/// <summary>Application type of the running image: 0x100 sensor, 0x400 collector; -1 without a device.</summary>
		public static int EnergyCamHost_GetAppType(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Device(ctx);
			return dev == null ? -1 : (dev.Collector ? 0x400 : 0x100);
		}

		public static long EnergyCamHost_GetSerialID(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Device(ctx);
			return dev == null ? 0 : dev.SerialID;
		}

		public static int EnergyCamHost_IsCableVersion(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Device(ctx);
			return dev != null && dev.Cable ? 1 : 0;
		}

		public static int EnergyCamHost_GetSoftwareVersion(EnergyCamHost_ContextPrivate* ctx, ref int major, ref int minor, ref int build)
		{
			EnergyCamDevice dev = Device(ctx);
			if (dev == null)
				return -1;
			major = dev.Major; minor = dev.Minor; build = dev.Build;
			return 0;
		}

		public static int EnergyCamHost_GetBLSoftwareVersion(EnergyCamHost_ContextPrivate* ctx, ref int major, ref int build)
		{
			EnergyCamDevice dev = Device(ctx);
			if (dev == null)
				return -1;
			major = dev.BLMajor; build = dev.BLBuild;
			return 0;
		}

		/// <summary>Radio firmware type: 0 T2, 1 S2, 2 Q2.</summary>
		public static int EnergyCamHost_GetSAFirmwareType(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Device(ctx);
			return dev == null ? -1 : (int)dev.FirmwareType;
		}
	}

	/// <summary>STAND-IN: the state one simulated meter reader or collector keeps.</summary>
	public partial class EnergyCamDevice
	{
		public readonly uint Port;
		public readonly bool Collector;
		public long SerialID;
		public bool Cable;
		public int Manufacturer = 0x18BC;
		public int HWCode = 3;
		public int PCBVersion = 5;
		public int Major = 1, Minor = 0, Build = 13693;
		public int BLMajor = 1, BLBuild = 100;
		public uint FirmwareType;

		public EnergyCamDevice(uint port, bool collector, long serialID)
		{
			Port = port;
			Collector = collector;
			SerialID = serialID;
		}

		/// <summary>
		/// Whether the device answers on a port opened with these settings: those of its interface block,
		/// the rate in the low 20 bits of the baud word and bit 0x100000 set for wired M-Bus, clear for Modbus.
		/// </summary>
		public bool AnswersAt(uint baud, uint parity, uint stopbit, uint slave)
		{
			return (baud & 0xFFFFF) == Baud && ((baud & 0x100000) == 0) == ProtIsModbus && parity == Parity && stopbit == Stopbit && slave == Slave;
		}
	}
}
