using System;
using System.Globalization;
using System.IO;
using PELLELIO.IxdeRo;

namespace PELLELIO.CLabel
{
	// Label file: one plain text file per label, <appPath>/Label/<label>.txt, key=value lines ending in CR LF,
	// printer-language neutral:
	//   LABEL=EC2 | EC14JALBETIX | EC14TALDEZA | EC24TALDEZA
	//   PRINTER=Mach4 | A4Plus
	//   PRODUCTID=<decimal>   SN=<text>   KEY=<text>   OEM=<text>   WMBUSIDENT=<hex, at least 8 digits>
	// The Label folder is a spool: PrintLabelFiles sends every file in it to the printer and then empties it.
	public partial class CLabel
	{
		/// <summary>The printer's firmware version (&gt; 0) when a label printer answers on the port ("COMn") at this baud rate; -1 otherwise.</summary>
		public unsafe int GetPrinterFirmwareVersion(string port, int baud)
		{
			using (_UMGD name = new _UMGD(port))
			{
				void* h = Module1.LabelPrinter_Open(name, baud);
				if (h == null)
					return -1;
				int iVersion = Module1.LabelPrinter_GetFirmwareVersion(h);
				Module1.LabelPrinter_Close(h);
				return iVersion;
			}
		}

		// exeDir is not needed by this format: the label holds only the stored fields.
		public int CreateCELabelFileEC2(string appPath, string exeDir) { return CreateLabelFile(appPath, "EC2"); }
		public int CreateCELabelFileEC14JALBETIX(string appPath, string exeDir) { return CreateLabelFile(appPath, "EC14JALBETIX"); }
		public int CreateCELabelFileEC14TALDEZA(string appPath, string exeDir) { return CreateLabelFile(appPath, "EC14TALDEZA"); }
		public int CreateCELabelFileEC24TALDEZA(string appPath, string exeDir) { return CreateLabelFile(appPath, "EC24TALDEZA"); }

		/// <summary>
		/// Sends the label files to the printer at the stored port and baud rate; nothing is sent when
		/// error (the Create result) is not 0. The files are removed afterwards unless keepFiles.
		/// </summary>
		public unsafe void PrintLabelFiles(string appPath, int error, bool keepFiles)
		{
			string dir = LabelFolder(appPath);
			if (!Directory.Exists(dir))
				return;
			string[] files = Directory.GetFiles(dir, "*.txt");
			Array.Sort(files, StringComparer.Ordinal);
			if (error == 0 && files.Length > 0)
				using (_UMGD name = new _UMGD(m_COM))
				{
					void* h = Module1.LabelPrinter_Open(name, m_Baudrate);
					if (h != null)
					{
						foreach (string file in files)
						{
							byte[] data = File.ReadAllBytes(file);
							fixed (byte* p = data)
								Module1.LabelPrinter_Write(h, p, data.Length);
						}
						Module1.LabelPrinter_Close(h);
					}
				}
			if (!keepFiles)
				foreach (string file in files)
					File.Delete(file);
		}

		private static string LabelFolder(string appPath)
		{
			return Path.Combine(appPath, "Label");
		}

		/// <summary>Writes the label file; 0 when written, -1 when it could not be written.</summary>
		private int CreateLabelFile(string appPath, string label)
		{
			string text = "LABEL=" + label + "\r\n"
				+ "PRINTER=" + (bMach4Printer ? "Mach4" : bA4PlusPrinter ? "A4Plus" : "") + "\r\n"
				+ "PRODUCTID=" + m_productID.ToString(CultureInfo.InvariantCulture) + "\r\n"
				+ "SN=" + m_SN + "\r\n"
				+ "KEY=" + m_Key + "\r\n"
				+ "OEM=" + m_OEMCode + "\r\n"
				+ "WMBUSIDENT=" + m_wMBUSIdent.ToString("X08") + "\r\n";
			try
			{
				Directory.CreateDirectory(LabelFolder(appPath));
				File.WriteAllText(Path.Combine(LabelFolder(appPath), label + ".txt"), text);
				return 0;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return -1;
			}
		}
	}
}
