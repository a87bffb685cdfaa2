// STAND-IN: the native label-printer functions and the serial label printer itself.
// A printer answers on the port "COMn" when PELLELIO_DEVICES names n as "printer", at its own baud rate only;
// it reports its firmware version and keeps every byte it was sent (the library has no way to read them back).
using System;
using System.Collections.Generic;

namespace PELLELIO
{
	public static unsafe partial class Module1
	{
		static readonly Dictionary<uint, LabelPrinter> Printers = new Dictionary<uint, LabelPrinter>();

		/// <summary>The printer on the port, null when none is there (what a test looks at on the printer).</summary>
		public static LabelPrinter Printer(uint port)
		{
			if (DeviceOnPort(port) != "printer")
				return null;
			lock (Lock)
			{
				LabelPrinter printer;
				if (!Printers.TryGetValue(port, out printer))
					Printers[port] = printer = new LabelPrinter(port);
				return printer;
			}
		}

		/// <summary>Opens the port by name ("COM9"); null when no printer answers there at this baud rate.</summary>
		public static void* LabelPrinter_Open(sbyte* portName, int baud)
		{
			string name = portName == null ? "" : new string(portName);
			uint port;
			if (!name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || !uint.TryParse(name.Substring(3), out port))
				return null;
			LabelPrinter printer = Printer(port);
			return printer == null || printer.Baud != baud ? null : (void*)(IntPtr)port;
		}

		static LabelPrinter Printer(void* h)
		{
			return h == null ? null : Printer((uint)(IntPtr)h);
		}

		/// <summary>The firmware version the printer reports (&gt; 0); -1 without a printer.</summary>
		public static int LabelPrinter_GetFirmwareVersion(void* h)
		{
			LabelPrinter printer = Printer(h);
			return printer == null ? -1 : printer.FirmwareVersion;
		}

		/// <summary>Sends bytes to the printer; returns how many it took.</summary>
		public static int LabelPrinter_Write(void* h, byte* data, int length)
		{
			LabelPrinter printer = Printer(h);
			if (printer == null)
				return 0;
			lock (Lock)
				for (int i = 0; i < length; i++)
					printer.Received.Add(data[i]);
			return length;
		}

		public static void LabelPrinter_Close(void* h)
		{
		}
	}

	/// <summary>STAND-IN: the state of one simulated serial label printer.</summary>
	public class LabelPrinter
	{
		public readonly uint Port;
		public int Baud = 115200;
		public int FirmwareVersion = 312;
		/// <summary>Everything the printer was sent, in order.</summary>
		public readonly List<byte> Received = new List<byte>();

		public LabelPrinter(uint port)
		{
			Port = port;
		}
	}
}
