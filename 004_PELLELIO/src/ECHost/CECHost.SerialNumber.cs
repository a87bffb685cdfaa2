using System;

namespace PELLELIO.ECHost
{
	public partial class CECHost
	{
		/// <summary>
		/// Logger key of a device: CRC-16 over the 8 bytes of the serial id followed by the 4 bytes
		/// of the build, both least significant byte first.
		/// </summary>
		public unsafe ushort CalcLoggerCRC(long serialId, uint build)
		{
			byte* data = stackalloc byte[12];
			for (int i = 0; i < 8; i++)
				data[i] = (byte)(serialId >> (8 * i));
			for (int i = 0; i < 4; i++)
				data[8 + i] = (byte)(build >> (8 * i));
			return CalcCrc16(data, 12);
		}
	}
}
