// STAND-IN: the collector side of the native host: a simulated collector with meter slots 0-9.
namespace PELLELIO
{
	public static unsafe partial class Module1
	{
		/// <summary>Reads which of the collector's ten meter slots hold a meter (bit n = slot n); -1 without a collector.</summary>
		public static int EnergyCamHost_CollectorGetMeterList(EnergyCamHost_ContextPrivate* ctx, ref uint present)
		{
			EnergyCamDevice dev = Device(ctx);
			if (dev == null || !dev.Collector)
				return -1;
			present = 0;
			for (int i = 0; i < dev.Meters.Length; i++)
				if (dev.Meters[i] != null)
					present |= 1u << i;
			return 0;
		}
	}

	/// <summary>STAND-IN: one meter registered in a simulated collector.</summary>
	public class CollectorMeter
	{
		public ushort Manufacturer;
		public uint Ident;
		public byte Version;
		public byte Type;
		public byte[] Key = new byte[16];
	}

	public partial class EnergyCamDevice
	{
		public readonly CollectorMeter[] Meters = new CollectorMeter[10];
	}
}
