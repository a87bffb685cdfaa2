// STAND-IN: the native drivers of the wM-Bus radio sticks (IMST, AMBER, ADEUNIS), the sticks themselves and
// the wM-Bus meters in the field that collectors and sticks hear.
// A stick answers on the port that PELLELIO_DEVICES names as "stick:<id>"; each driver has one open stick at a time.
// A stick keeps meter slots 0-9 and hears the meters registered there plus one meter registered nowhere (sniffer).
using System;
using System.Collections;
using System.Collections.Generic;

namespace PELLELIO
{
	public static unsafe partial class Module1
	{
		static RadioStick s_IMST, s_AMBER, s_ADEUNIS;

		/// <summary>Opens the stick of one driver family; null when no such stick is on the port.</summary>
		static RadioStick OpenStick(uint port, uint baud, params int[] family)
		{
			string what = DeviceOnPort(port);
			int id;
			if (what == null || !what.StartsWith("stick:") || !int.TryParse(what.Substring(6), out id) || Array.IndexOf(family, id) < 0)
				return null;
			lock (Lock)
			{
				RadioStick stick;
				if (!Sticks.TryGetValue(port, out stick))
					Sticks[port] = stick = new RadioStick(port, id);
				stick.Baud = baud;
				return stick;
			}
		}

		static readonly Dictionary<uint, RadioStick> Sticks = new Dictionary<uint, RadioStick>();

		static void* Handle(RadioStick stick) { return stick == null ? null : (void*)(IntPtr)stick.Port; }

		public static void* IMST_OpenDevice(uint port, uint baud) { s_IMST = OpenStick(port, baud, 51); return Handle(s_IMST); }
		public static void* AMBER_OpenDevice(uint port, uint baud) { s_AMBER = OpenStick(port, baud, 38, 39, 83); return s_AMBER == null ? (void*)(-1) : Handle(s_AMBER); }
		public static void* ADEUNIS_OpenDevice(uint port, uint baud) { s_ADEUNIS = OpenStick(port, baud, 128); return s_ADEUNIS == null ? (void*)(-1) : Handle(s_ADEUNIS); }

		/// <summary>The model id the stick on the port reports; 0 when none is open there.</summary>
		public static int Stick_GetID(uint port)
		{
			foreach (RadioStick s in new[] { s_IMST, s_AMBER, s_ADEUNIS })
				if (s != null && s.Port == port)
					return s.StickID;
			return 0;
		}

		public static void IMST_CloseDevice(void* h) { s_IMST = null; }
		public static void AMBER_CloseDevice(void* h) { s_AMBER = null; }
		public static void ADEUNIS_CloseDevice(void* h) { s_ADEUNIS = null; }

		public static int IMST_InitDevice(void* h) { return Init(s_IMST); }
		public static int AMBER_InitDevice(void* h) { return Init(s_AMBER); }
		public static int ADEUNIS_InitDevice(void* h) { return Init(s_ADEUNIS); }

		static int Init(RadioStick stick)
		{
			if (stick == null)
				return 0;
			stick.Initialised = true;
			return 1;
		}

		public static int IMST_GetMeterList() { return s_IMST != null && s_IMST.Initialised ? 1 : 0; }
		public static int AMBER_GetMeterList() { return s_AMBER != null && s_AMBER.Initialised ? 1 : 0; }

		public static uint IMST_GetMeterDataList() { return DataList(s_IMST); }
		public static uint AMBER_GetMeterDataList() { return DataList(s_AMBER); }
		public static uint ADEUNIS_GetMeterDataList() { return DataList(s_ADEUNIS); }

		/// <summary>The stick receives what its registered meters (and in sniffer mode the others) sent; returns how many telegrams wait.</summary>
		static uint DataList(RadioStick stick)
		{
			if (stick == null || !stick.Initialised)
				return 0;
			stick.Receive();
			return (uint)stick.Telegrams.Count;
		}

		public static uint IMST_GetNumberSniffPackets(bool reset) { return SniffPackets(s_IMST, reset); }
		public static uint AMBER_GetNumberSniffPackets(bool reset) { return SniffPackets(s_AMBER, reset); }
		public static uint ADEUNIS_GetNumberSniffPackets(bool reset) { return SniffPackets(s_ADEUNIS, reset); }

		static uint SniffPackets(RadioStick stick, bool reset)
		{
			if (stick == null)
				return 0;
			uint n = stick.SniffCount;
			if (reset)
				stick.SniffCount = 0;
			return n;
		}

		/// <summary>Registers a meter (ident in BCD, key 16 bytes) in a slot of the stick; != 0 OK.</summary>
		public static int IMST_AddMeter(void* h, byte slot, ushort manufacturer, uint ident, byte version, byte type, byte* key) { return AddMeter(s_IMST, slot, manufacturer, ident, version, type, key); }
		public static int AMBER_AddMeter(void* h, byte slot, ushort manufacturer, uint ident, byte version, byte type, byte* key) { return AddMeter(s_AMBER, slot, manufacturer, ident, version, type, key); }
		public static int ADEUNIS_AddMeter(void* h, byte slot, ushort manufacturer, uint ident, byte version, byte type, byte* key) { return AddMeter(s_ADEUNIS, slot, manufacturer, ident, version, type, key); }

		static int AddMeter(RadioStick stick, byte slot, ushort manufacturer, uint ident, byte version, byte type, byte* key)
		{
			if (stick == null || slot >= stick.Meters.Length)
				return 0;
			// the stick hears what the meter sends from now on, not again the telegram it sent last
			CollectorMeter m = new CollectorMeter { Manufacturer = manufacturer, Ident = ident, Version = version, Type = type, LastAccess = FieldMeter.Of(manufacturer, ident).Access };
			for (int i = 0; i < 16; i++)
				m.Key[i] = key[i];
			stick.Meters[slot] = m;
			return 1;
		}

		public static int IMST_RemoveMeter(void* h, byte slot) { return RemoveMeter(s_IMST, slot); }
		public static int AMBER_RemoveMeter(void* h, byte slot) { return RemoveMeter(s_AMBER, slot); }
		public static int ADEUNIS_RemoveMeter(void* h, byte slot) { return RemoveMeter(s_ADEUNIS, slot); }

		static int RemoveMeter(RadioStick stick, byte slot)
		{
			if (stick == null || slot >= stick.Meters.Length)
				return 0;
			stick.Meters[slot] = null;
			return 1;
		}

		/// <summary>Sets the radio mode: 0 T2, 1 S2; != 0 OK.</summary>
		public static int IMST_SetRadioMode(void* h, uint mode) { return SetRadioMode(s_IMST, mode); }
		public static int AMBER_SetRadioMode(void* h, uint mode) { return SetRadioMode(s_AMBER, mode); }
		public static int ADEUNIS_SetRadioMode(void* h, uint mode) { return SetRadioMode(s_ADEUNIS, mode); }

		static int SetRadioMode(RadioStick stick, uint mode)
		{
			if (stick == null || mode > 1)
				return 0;
			stick.RadioMode = mode;
			return 1;
		}

		/// <summary>Takes the oldest received telegram as a 34-byte record (see FieldMeter.Record); 0 when none is left.</summary>
		public static int IMST_GetData4Meter(void* h, byte* record) { return NextTelegram(s_IMST, record); }
		public static int AMBER_GetData4Meter(void* h, byte* record) { return NextTelegram(s_AMBER, record); }
		public static int ADEUNIS_GetData4Meter(void* h, byte* record) { return NextTelegram(s_ADEUNIS, record); }

		static int NextTelegram(RadioStick stick, byte* record)
		{
			if (stick == null || stick.Telegrams.Count == 0)
				return 0;
			byte[] t = stick.Telegrams[0];
			stick.Telegrams.RemoveAt(0);
			for (int i = 0; i < t.Length; i++)
				record[i] = t[i];
			return 1;
		}
	}

	/// <summary>STAND-IN: the state of one simulated radio stick.</summary>
	public partial class RadioStick
	{
		public readonly uint Port;
		public readonly int StickID;
		public uint Baud;
		public bool Initialised;
		public uint SniffCount;
		/// <summary>0 T2, 1 S2.</summary>
		public uint RadioMode;
		public readonly CollectorMeter[] Meters = new CollectorMeter[10];
		/// <summary>Received telegrams, oldest first, as records (see FieldMeter.Record).</summary>
		public readonly List<byte[]> Telegrams = new List<byte[]>();
		readonly CollectorMeter Stranger = new CollectorMeter { Manufacturer = FieldMeter.StrangerManufacturer, Ident = FieldMeter.StrangerIdent };

		public RadioStick(uint port, int id)
		{
			Port = port;
			StickID = id;
		}

		/// <summary>Keeps what the meters in its slots and the unregistered meter sent since the last call; the stick has no clock and stamps host time.</summary>
		public void Receive()
		{
			uint now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			for (int i = 0; i < Meters.Length; i++)
			{
				FieldMeter sender = Meters[i] == null ? null : FieldMeter.Of(Meters[i].Manufacturer, Meters[i].Ident);
				if (sender != null && Meters[i].Hear(sender))
					Telegrams.Add(sender.Record((byte)i, Meters[i].Key, now));
			}
			FieldMeter stranger = FieldMeter.Of(Stranger.Manufacturer, Stranger.Ident);
			if (Stranger.Hear(stranger))
			{
				Telegrams.Add(stranger.Record(0xFF, Stranger.Key, now));
				SniffCount++;
			}
		}
	}

	/// <summary>
	/// STAND-IN: a wM-Bus meter in the field. It sends a telegram every IntervalSeconds (the first when a
	/// receiver first listens), its counter growing by 125 (0.125 units) each time; every one encrypts with FieldKey.
	/// </summary>
	public class FieldMeter
	{
		public const int IntervalSeconds = 60;
		public static readonly byte[] FieldKey = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF };
		/// <summary>The meter in range of every stick that nobody registers.</summary>
		public const ushort StrangerManufacturer = 0x2C2D;
		public const uint StrangerIdent = 0x99000001;
		// record values: status 0 no error, 1 no value; decryption 1 encrypted, 2 decrypted OK, 3 decryption error
		const byte NoError = 0, NoValue = 1, Encrypted = 1, DecryptedOK = 2, DecryptedError = 3;

		static readonly Dictionary<ulong, FieldMeter> All = new Dictionary<ulong, FieldMeter>();

		public readonly ushort Manufacturer;
		public readonly uint Ident;
		public int Access;
		public uint Counter;
		public sbyte Rssi = -70;
		DateTime NextSend = DateTime.MinValue;

		FieldMeter(ushort manufacturer, uint ident)
		{
			Manufacturer = manufacturer;
			Ident = ident;
		}

		public static FieldMeter Of(ushort manufacturer, uint ident)
		{
			lock (All)
			{
				FieldMeter m;
				ulong key = ((ulong)manufacturer << 32) | ident;
				if (!All.TryGetValue(key, out m))
					All[key] = m = new FieldMeter(manufacturer, ident);
				return m;
			}
		}

		/// <summary>Sends the next telegram when its interval has passed.</summary>
		public void Poll()
		{
			DateTime now = DateTime.UtcNow;
			if (now < NextSend)
				return;
			Access++;
			Counter += 125;
			NextSend = now.AddSeconds(IntervalSeconds);
		}

		/// <summary>
		/// The last telegram as a receiver with this key decodes it, in the 34-byte record the host reads:
		/// 0 layout (1), 1 slot (0xFF unregistered), 2 status, 3 decryption, 4 RSSI (dBm, signed), 5 access
		/// number, 6-7 manufacturer, 8-11 ident (BCD), 12-15 value (0 unless decrypted), 16 decimals of the
		/// value, 17-20 time (seconds since 1970-01-01 UTC), 21-33 zero; numbers least significant byte first.
		/// </summary>
		public byte[] Record(byte slot, byte[] key, uint time)
		{
			byte decryption = Array.TrueForAll(key, b => b == 0) ? Encrypted : StructuralComparisons.StructuralEqualityComparer.Equals(key, FieldKey) ? DecryptedOK : DecryptedError;
			uint value = decryption == DecryptedOK ? Counter : 0;
			byte[] r = new byte[34];
			r[0] = 1;
			r[1] = slot;
			r[2] = decryption == DecryptedOK ? NoError : NoValue;
			r[3] = decryption;
			r[4] = (byte)Rssi;
			r[5] = (byte)Access;
			BitConverter.GetBytes(Manufacturer).CopyTo(r, 6);
			BitConverter.GetBytes(Ident).CopyTo(r, 8);
			BitConverter.GetBytes(value).CopyTo(r, 12);
			r[16] = 3;
			BitConverter.GetBytes(time).CopyTo(r, 17);
			return r;
		}
	}
}
