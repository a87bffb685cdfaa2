using System;
using System.Runtime.InteropServices;

namespace PELLELIO.ECHost
{
	public partial class CECHost
	{
		/// <summary>Refreshes m_MeterPresent (bits 0-9) from the collector's meter list.</summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool CollectorActionRefreshMeterList()
		{
			uint present = 0;
			if (0 != Module1.EnergyCamHost_CollectorGetMeterList(m_ctx, ref present))
				return false;
			m_MeterPresent = present;
			return true;
		}
	}
}
