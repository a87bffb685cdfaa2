using System;

namespace PELLELIO.wMBusHost
{
	public partial class CwMBusHost
	{
		/// <summary>
		/// Opens the stick family chosen by stickId (51 IMST, 38 AMBER, 128 ADEUNIS) on the port;
		/// > 0 when a stick of that family answered. m_iStick keeps the family for the switches.
		/// </summary>
		public unsafe int Open(uint dwPort, uint dwBaudrate, uint stickId)
		{
			Close();
			m_hIMST = null;
			m_hAMBERCOM = (void*)(-1);
			m_hADEUNISCOM = (void*)(-1);
			m_iStick = 0;
			m_dwPort = 0;
			switch (stickId)
			{
				case 51://IMST
					m_hIMST = Module1.IMST_OpenDevice(dwPort, dwBaudrate);
					if (m_hIMST == null)
						return 0;
					break;
				case 38://Amber
					m_hAMBERCOM = Module1.AMBER_OpenDevice(dwPort, dwBaudrate);
					if (m_hAMBERCOM == (void*)(-1))
						return 0;
					break;
				case 128://Adeunis
					m_hADEUNISCOM = Module1.ADEUNIS_OpenDevice(dwPort, dwBaudrate);
					if (m_hADEUNISCOM == (void*)(-1))
						return 0;
					break;
				default:
					return 0;
			}
			m_iStick = (int)stickId;
			m_dwPort = dwPort;
			return (int)dwPort;
		}

		/// <summary>The model of the open stick: 51 IMST, 38/39/83 AMBER, 128 ADEUNIS; 0 none.</summary>
		public int GetStickID()
		{
			return 0 == m_iStick ? 0 : Module1.Stick_GetID(m_dwPort);
		}
	}
}
