using System;
using System.Runtime.InteropServices;

namespace PELLELIO.CLabel
{
	public partial class CLabel : IDisposable
	{
		private Int64 m_wMBUSIdent;
		private Int32 m_productID;
		private Int32 m_Baudrate;
		private string m_SN;
		private string m_Key;
		private string m_OEMCode;
		private string m_COM;
		private bool bMach4Printer;
		private bool bA4PlusPrinter;

		public CLabel(Int32 productID, string SN, string Key, string OEM, Int64 wMBUSIdent)
		{
			m_wMBUSIdent = wMBUSIdent;
			m_productID = productID;
			m_SN = SN;
			m_Key = Key;
			m_Baudrate = 0;
			m_OEMCode = OEM;
			bMach4Printer = false;
			bA4PlusPrinter = false;
		}

		/// <summary>
		/// Any printer name other than exactly "Mach4" (ordinal, case-sensitive) selects the A4Plus
		/// printer; "Mach4" turns A4Plus off.
		/// </summary>
		public CLabel(string Printer, string COM, Int32 Baudrate, Int32 productID, string SN, string Key, string OEM, Int64 wMBUSIdent)
		{
			m_wMBUSIdent = wMBUSIdent;
			m_productID = productID;
			m_SN = SN;
			m_Key = Key;
			m_COM = COM;
			m_Baudrate = Baudrate;
			m_OEMCode = OEM;
			bMach4Printer = false;
			bA4PlusPrinter = true;
			if (0 == string.Compare(Printer, "Mach4"))
			{
				bMach4Printer = true;
				bA4PlusPrinter = false;
			}
		}

		/// <summary>
		/// Key, OEM code and MBUS ident stay at their defaults (null or 0) until SetProperties is
		/// called.
		/// </summary>
		public CLabel()
		{
			bMach4Printer = false;
			bA4PlusPrinter = false;
			m_COM = "";
			m_SN = "";
		}

		private unsafe void cleanup()
		{
		}

		public void SetProperties(UInt32 productID, string SN, string Key, string OEM, Int64 wMBUSIdent)
		{
			m_wMBUSIdent = wMBUSIdent;
			// Values above int.MaxValue wrap to negative product IDs, because the cast is
			// unchecked by default.
			m_productID = (int)productID;
			m_SN = SN;
			m_Key = Key;
			m_OEMCode = OEM;
		}
		//<c#1.0>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
		{
			if (disposing)
				cleanup();  //call destructor procedures like destructor(){}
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
