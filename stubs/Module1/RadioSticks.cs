// STAND-IN: the native drivers of the wM-Bus radio sticks (IMST, AMBER, ADEUNIS) and the sticks themselves.
// A stick answers on the port that PELLELIO_DEVICES names as "stick:<id>"; each driver has one open stick at a time.
using System;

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

		static readonly System.Collections.Generic.Dictionary<uint, RadioStick> Sticks = new System.Collections.Generic.Dictionary<uint, RadioStick>();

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
	}

	/// <summary>STAND-IN: the state of one simulated radio stick.</summary>
	public partial class RadioStick
	{
		public readonly uint Port;
		public readonly int StickID;
		public uint Baud;
		public bool Initialised;
		public uint SniffCount;
		public readonly System.Collections.Generic.List<object> Telegrams = new System.Collections.Generic.List<object>();

		public RadioStick(uint port, int id)
		{
			Port = port;
			StickID = id;
		}

		/// <summary>One radio interval: every meter in range sends a telegram; the stick keeps those it listens to.</summary>
		public void Receive()
		{
		}
	}
}
