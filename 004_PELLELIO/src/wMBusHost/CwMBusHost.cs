using System;
using System.Runtime.InteropServices;

namespace PELLELIO.wMBusHost
{
	public partial class CwMBusHost : IDisposable
	{
		//INTERNAL PROPERTIES
		public uint m_dwPort;
		public unsafe void* m_hIMST;
		public unsafe void* m_hAMBERCOM;
		public unsafe void* m_hADEUNISCOM;
		private int m_iStick;
		private uint m_MeterHasData;
		private uint m_RadioMode;
		private unsafe byte* m_pCollectorMeterdata;
		private Int32 m_CollectorMeterdataToken;

		public unsafe CwMBusHost()
		{
			m_dwPort = 0;
			m_MeterHasData = 0;
			m_RadioMode = 0;

			m_hIMST = null;
			// The AMBER and ADEUNIS handles use -1 to mean "not open" while the IMST handle uses
			// null; Close and cleanup test each one against its own value.
			m_hAMBERCOM = (void*)(-1);
			m_hADEUNISCOM = (void*)(-1);

			m_pCollectorMeterdata = (byte*)Module1.malloc(34);
			m_CollectorMeterdataToken = 0;
		}

		private unsafe void cleanup()
		{
			m_dwPort = 0;
			if (m_hIMST != null)
				Module1.IMST_CloseDevice(m_hIMST);
			if (m_hAMBERCOM != (void*)(-1))
				Module1.AMBER_CloseDevice(m_hAMBERCOM);
			if (m_hADEUNISCOM != (void*)(-1))
				Module1.ADEUNIS_CloseDevice(m_hADEUNISCOM);
			m_hIMST = null;
			m_hAMBERCOM = (void*)(-1);
			m_hADEUNISCOM = (void*)(-1);
			if (m_pCollectorMeterdata != null)
				Module1.free(m_pCollectorMeterdata);
			m_pCollectorMeterdata = null;
		}

		/// <summary>
		/// The handles are reset after closing, so a later Close or Dispose does not close them
		/// again.
		/// </summary>
		public unsafe int Close()
		{
			if (m_hIMST != null)
				Module1.IMST_CloseDevice(m_hIMST);
			if (m_hAMBERCOM != (void*)(-1))
				Module1.AMBER_CloseDevice(m_hAMBERCOM);
			if (m_hADEUNISCOM != (void*)(-1))
				Module1.ADEUNIS_CloseDevice(m_hADEUNISCOM);
			m_hIMST = null;
			m_hAMBERCOM = (void*)(-1);
			m_hADEUNISCOM = (void*)(-1);
			return (int)m_dwPort;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool InitDevice()
		{
			// m_iStick selects the radio stick: 51 is IMST, 38 is Amber, 128 is Adeunis. Any other
			// value returns false.
			switch (m_iStick)
			{
				case 51://IMST
					return Module1.IMST_InitDevice(m_hIMST) != 0;
				case 38://Amber
					return Module1.AMBER_InitDevice(m_hAMBERCOM) != 0;
				case 128://Adeunis
					return Module1.ADEUNIS_InitDevice(m_hADEUNISCOM) != 0;
				default:
					return false;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool RefreshMeterList()
		{
			// There is no Adeunis case here, so the meter list is never refreshed for that stick
			// and the method returns false.
			switch (m_iStick)
			{
				case 51://IMST
					return Module1.IMST_GetMeterList() != 0;
				case 38://Amber
					return Module1.AMBER_GetMeterList() != 0;
			}
			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool RefreshMeterDataList()
		{
			switch (m_iStick)
			{
				case 51:
					// An unknown stick value leaves the previous m_MeterHasData unchanged, so the
					// earlier result is returned.
					m_MeterHasData = Module1.IMST_GetMeterDataList();
					break;
				case 38:
					m_MeterHasData = Module1.AMBER_GetMeterDataList();
					break;
				case 128:
					m_MeterHasData = Module1.ADEUNIS_GetMeterDataList();
					break;
			}
			return Convert.ToBoolean(m_MeterHasData);
		}

		public int GetNumberSniffPackets()
		{
			switch (m_iStick)
			{
				case 51: // IMST
					// The true argument is passed to every driver alike; the count is cast to int.
					return (int)Module1.IMST_GetNumberSniffPackets(true);
				case 38: // Amber
					return (int)Module1.AMBER_GetNumberSniffPackets(true);
				case 128: // Adeunis
					return (int)Module1.ADEUNIS_GetNumberSniffPackets(true);
			}
			return 0;
		}

		public unsafe SByte* Mystrstr(SByte* Src, SByte* Search, Int32 Length)
		{
			SByte* pRef = Search;
			Int32 MaxLen, j, mf;
			SByte* pPointer;

			while (pRef[0] != 0)
				pRef++;
			MaxLen = (Int32)(pRef - Search);

			j = 0;
			pPointer = Src;

			while (j < Length)
			{
				for (mf = 0; mf < MaxLen && j + mf < Length && pPointer[mf] == Search[mf]; mf++) ;
				if (mf == MaxLen)
					return pPointer;
				pPointer++;
				j++;
			}
			return null;
		}

		//<c#1.0>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
		{
			if (disposing)
				cleanup();
		} //</c#1.0>

		#region IDisposable Members
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
