// STAND-IN: the collector side of the native host: a simulated collector with meter slots 0-9, its own OMS
// identity and key (OMSKey, declared in EnergyCamMeter.cs), a clock, and the readings it receives from the
// meters registered in its slots (FieldMeter in RadioSticks.cs: the meters in the field). When it accepts
// installations, it registers the meter readers that are installed over the radio (InstallAtCollector).
using System;

namespace PELLELIO
{
	public static unsafe partial class Module1
	{
		static EnergyCamDevice CollectorDevice(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = Device(ctx);
			return dev != null && dev.Collector ? dev : null;
		}

		/// <summary>Reads which of the collector's ten meter slots hold a meter (bit n = slot n); -1 without a collector.</summary>
		public static int EnergyCamHost_CollectorGetMeterList(EnergyCamHost_ContextPrivate* ctx, ref uint present)
		{
			EnergyCamDevice dev = CollectorDevice(ctx);
			if (dev == null)
				return -1;
			present = 0;
			for (int i = 0; i < dev.Meters.Length; i++)
				if (dev.Meters[i] != null)
					present |= 1u << i;
			return 0;
		}

		/// <summary>The collector's own OMS identity (ident in BCD) and key (16 bytes); -1 without a collector.</summary>
		public static int EnergyCamHost_CollectorGetInfo(EnergyCamHost_ContextPrivate* ctx, ref ushort manufacturer, ref uint ident, ref byte version, ref byte type, byte* key)
		{
			EnergyCamDevice dev = CollectorDevice(ctx);
			if (dev == null)
				return -1;
			manufacturer = (ushort)dev.Manufacturer;
			ident = dev.OMSIdent;
			version = dev.OMSVersion;
			type = dev.OMSType;
			for (int i = 0; i < 16; i++)
				key[i] = dev.OMSKey[i];
			return 0;
		}

		/// <summary>The registration of the meter in a slot; -1 without a collector or when the slot is empty.</summary>
		public static int EnergyCamHost_CollectorGetMeter(EnergyCamHost_ContextPrivate* ctx, int index, ref ushort manufacturer, ref uint ident, ref byte version, ref byte type, byte* key)
		{
			CollectorMeter m = SlotMeter(ctx, index);
			if (m == null)
				return -1;
			manufacturer = m.Manufacturer;
			ident = m.Ident;
			version = m.Version;
			type = m.Type;
			for (int i = 0; i < 16; i++)
				key[i] = m.Key[i];
			return 0;
		}

		static CollectorMeter SlotMeter(EnergyCamHost_ContextPrivate* ctx, int index)
		{
			EnergyCamDevice dev = CollectorDevice(ctx);
			return dev == null || index < 0 || index >= dev.Meters.Length ? null : dev.Meters[index];
		}

		/// <summary>Registers a meter (ident in BCD, no key) in the first free slot; the slot, or -1 without a collector or when all slots are used.</summary>
		public static int EnergyCamHost_CollectorAddMeter(EnergyCamHost_ContextPrivate* ctx, ushort manufacturer, uint ident, byte version, byte type)
		{
			EnergyCamDevice dev = CollectorDevice(ctx);
			if (dev == null)
				return -1;
			int slot = Array.IndexOf(dev.Meters, null);
			if (slot >= 0)
				dev.Meters[slot] = new CollectorMeter { Manufacturer = manufacturer, Ident = ident, Version = version, Type = type };
			return slot;
		}

		public static int EnergyCamHost_CollectorRemoveMeter(EnergyCamHost_ContextPrivate* ctx, int index)
		{
			EnergyCamDevice dev = CollectorDevice(ctx);
			if (dev == null || index < 0 || index >= dev.Meters.Length)
				return -1;
			dev.Meters[index] = null;
			return 0;
		}

		/// <summary>
		/// The collector listens to the meters in its slots: returns in mask the slots that received a
		/// telegram since the last call (bit n = slot n); -1 without a collector.
		/// </summary>
		public static int EnergyCamHost_CollectorGetMeterDataList(EnergyCamHost_ContextPrivate* ctx, ref uint mask)
		{
			EnergyCamDevice dev = CollectorDevice(ctx);
			if (dev == null)
				return -1;
			mask = 0;
			for (int i = 0; i < dev.Meters.Length; i++)
			{
				CollectorMeter m = dev.Meters[i];
				FieldMeter sender = m == null ? null : FieldMeter.Of(m.Manufacturer, m.Ident);
				if (sender != null && m.Hear(sender))
				{
					m.Record = sender.Record((byte)i, m.Key, dev.Clock());
					mask |= 1u << i;
				}
			}
			return 0;
		}

		/// <summary>Copies the last reading of a slot (34-byte record, see FieldMeter.Record); -1 without a collector, meter or reading.</summary>
		public static int EnergyCamHost_CollectorGetMeterData(EnergyCamHost_ContextPrivate* ctx, int index, byte* record)
		{
			CollectorMeter m = SlotMeter(ctx, index);
			if (m == null || m.Record == null)
				return -1;
			for (int i = 0; i < m.Record.Length; i++)
				record[i] = m.Record[i];
			return 0;
		}

		/// <summary>The layout number of the meter-data records this firmware writes; -1 without a collector.</summary>
		public static int EnergyCamHost_CollectorGetDataLayout(EnergyCamHost_ContextPrivate* ctx)
		{
			EnergyCamDevice dev = CollectorDevice(ctx);
			return dev == null ? -1 : dev.DataLayout;
		}

		/// <summary>appType 0x400: key of the collector's meter in slot meterIndex; 0x100: the device's own OMS key. 0 OK, -1 otherwise.</summary>
		public static int EnergyCamHost_SetOMSMeterKey(EnergyCamHost_ContextPrivate* ctx, byte* key, int appType, int meterIndex)
		{
			EnergyCamDevice dev = Device(ctx);
			byte[] target = null;
			if (appType == 0x400)
				target = SlotMeter(ctx, meterIndex)?.Key;
			else if (appType == 0x100 && dev != null && !dev.Collector)
				target = dev.OMSKey;
			if (target == null)
				return -1;
			for (int i = 0; i < 16; i++)
				target[i] = key[i];
			return 0;
		}

		/// <summary>Reads or (write != 0) sets whether the collector accepts OMS installation requests; 0 OK, -1 without a collector.</summary>
		public static int EnergyCamHost_GetSetOMSInstallation(EnergyCamHost_ContextPrivate* ctx, ref byte accept, byte write)
		{
			EnergyCamDevice dev = CollectorDevice(ctx);
			if (dev == null)
				return -1;
			if (write != 0)
				dev.AcceptInstallation = accept != 0;
			accept = (byte)(dev.AcceptInstallation ? 1 : 0);
			return 0;
		}

		/// <summary>
		/// A meter reader's wM-Bus installation: a collector on another port that accepts installations takes the
		/// meter (OMS manufacturer, ident, key) into its lowest free slot and becomes the meter's collector.
		/// 1 installed, 0xFFFC timeout when no such collector has a free slot.
		/// </summary>
		internal static int InstallAtCollector(EnergyCamDevice meter)
		{
			lock (Lock)
			{
				foreach (EnergyCamDevice c in EnergyCams.Values)
				{
					int slot = Array.IndexOf(c.Meters, null);
					if (!c.Collector || c.Port == meter.Port || !c.AcceptInstallation || slot < 0)
						continue;
					c.Meters[slot] = new CollectorMeter { Manufacturer = (ushort)meter.Manufacturer, Ident = meter.MeterIdent, Version = meter.OMSVersion, Type = meter.DeviceType, Key = (byte[])meter.OMSKey.Clone() };
					meter.CollectorAddress = c.OMSAddress(c.OMSIdent, c.OMSType);
					return 1;
				}
			}
			return 0xFFFC;
		}

		/// <summary>Sets the device clock (seconds since 1970-01-01 UTC); 0 OK, -1 without a device.</summary>
		public static int EnergyCamHost_SetTime(EnergyCamHost_ContextPrivate* ctx, uint utcSeconds)
		{
			EnergyCamDevice dev = Device(ctx);
			if (dev == null)
				return -1;
			dev.ClockOffset = utcSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			return 0;
		}
	}

	/// <summary>STAND-IN: one meter registered in a simulated collector or radio stick, and the last telegram heard from it.</summary>
	public class CollectorMeter
	{
		public ushort Manufacturer;
		public uint Ident;
		public byte Version;
		public byte Type;
		public byte[] Key = new byte[16];
		public int LastAccess = -1;
		public byte[] Record;

		/// <summary>True when the meter has sent a telegram this receiver has not heard yet.</summary>
		public bool Hear(FieldMeter meter)
		{
			meter.Poll();
			if (meter.Access == LastAccess)
				return false;
			LastAccess = meter.Access;
			return true;
		}
	}

	public partial class EnergyCamDevice
	{
		public readonly CollectorMeter[] Meters = new CollectorMeter[10];
		public byte OMSVersion = 1, OMSType = 0;
		public bool AcceptInstallation;
		public int DataLayout = 1;
		/// <summary>Device clock minus host clock in seconds; a device starts at 2000-01-01 until its time is set.</summary>
		public long ClockOffset = 946684800 - DateTimeOffset.UtcNow.ToUnixTimeSeconds();

		/// <summary>The device's own wM-Bus ident (BCD): the last 8 decimal digits of its serial id.</summary>
		public uint OMSIdent
		{
			get
			{
				uint bcd = 0;
				ulong n = (ulong)SerialID % 100000000;
				for (int shift = 0; shift < 32; shift += 4, n /= 10)
					bcd |= (uint)(n % 10) << shift;
				return bcd;
			}
		}

		/// <summary>The ident a meter reader sends with: the registered one when it uses it, else its own.</summary>
		public uint MeterIdent
		{
			get { return UseIdReg ? IdReg : OMSIdent; }
		}

		/// <summary>A wM-Bus address as GetOMSDetails gives it: manufacturer, ident, version, device type in hex.</summary>
		public string OMSAddress(uint ident, byte type)
		{
			return string.Format("{0:X4} {1:X8} {2:X2} {3:X2}", Manufacturer, ident, OMSVersion, type);
		}

		/// <summary>The device clock: seconds since 1970-01-01 UTC.</summary>
		public uint Clock()
		{
			return (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ClockOffset);
		}
	}
}
