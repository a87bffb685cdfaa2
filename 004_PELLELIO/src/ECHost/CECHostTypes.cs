namespace PELLELIO.ECHost
{
	public class CECHostError
	{
		public enum Status
		{
			S_OK = 0,
		}
	}

	/// <summary>Answers of the device beyond 0 / -1 no answer / -2 fatal.</summary>
	public enum ModbusErrors
	{
		/// <summary>ActionGetSetOCRLogger: asked to activate a logger that is already active.</summary>
		LOGGERISACTIVE = -3,
	}

	/// <summary>OEM company of ActionGetSetOEMConfig; ECWin's SAOEMCOMPANY (internal.cs) holds the same value as OEM_QSCQLOUD.</summary>
	public enum OEMConfig
	{
		CompanySpezialCSP = 0x200,
	}

	/// <summary>Radio firmware of GetSAFirmwareType; ECWin's SAFIRMWARE (internal.cs) holds the same values as T2, S2, Q2.</summary>
	public enum SAExtensionModule
	{
		eSAEXTENSIONMODULE_T2 = 0,
		eSAEXTENSIONMODULE_S2 = 1,
		eSAEXTENSIONMODULE_QSC = 2,
	}

	/// <summary>Parity of the serial interface, numbered as SearchConfig.xaml's Parity tags (0 Even, 1 Odd, 2 None); the name is printed in "8E1".</summary>
	public enum EXPIFC_PARITY
	{
		E = 0,
		O = 1,
		N = 2,
	}
}
