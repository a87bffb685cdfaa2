using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using PELLELIO.IxdeRo;

namespace PELLELIO.ECHost
{
	// Files the wrapper reads and writes: firmware images, the device's last image, the logger data.
	public partial class CECHost
	{
		private const int IMAGEWIDTH = 320, IMAGELINES = 80;
		private const int FWBLOCK = 256;
		// logger record: UTC seconds (4), integer part (4), thousandths (2), run (2), least significant byte first
		private const int LOGGERRECORD = 12;

		/// <summary>
		/// Finds "SAIMG" + the image type as 4 hex digits + ":" followed by "major.minor.build" in a
		/// firmware image file, e.g. "SAIMG0100:1.0.14000".
		/// </summary>
		private unsafe bool ReadFileVersion(string file, int imageType, int[] version)
		{
			if (!File.Exists(file))
				return false;
			byte[] image = File.ReadAllBytes(file);
			string marker = "SAIMG" + imageType.ToString("X4") + ":";
			// zeros after the image: the number ends there
			byte[] buffer = new byte[image.Length + marker.Length + 1];
			image.CopyTo(buffer, 0);
			using (_UMGD search = new _UMGD(marker))
			fixed (byte* pImage = buffer)
			{
				sbyte* p = Mystrstr((sbyte*)pImage, search, image.Length);
				if (p == null)
					return false;
				int n = 0;
				for (p += marker.Length; n < version.Length; p++)
				{
					if (*p >= '0' && *p <= '9')
						version[n] = version[n] * 10 + (*p - '0');
					else if (*p == '.')
						n++;
					else
						break;
				}
				return n == version.Length - 1;
			}
		}

		/// <summary>Build number of the image of imageType in a firmware file; 0 found, -1 not.</summary>
		public int GetFileFWVersion(string file, int imageType, ref int build)
		{
			int[] version = new int[3];
			if (!ReadFileVersion(file, imageType, version))
				return -1;
			build = version[2];
			return 0;
		}

		/// <summary>Bootloader version in a firmware file; != 0 when found.</summary>
		public int GetBLSoftwareVersion(string file, int imageType, ref int major, ref int build)
		{
			int[] version = new int[3];
			if (!ReadFileVersion(file, imageType, version))
				return 0;
			major = version[0];
			build = version[2];
			return 1;
		}

		/// <summary>
		/// Sends a firmware image to the device in blocks; blocks until done. m_fwupdateStatus gets
		/// FINISHED when it ends and is polled for STOP_REQUEST between blocks (StopFWUpdate).
		/// 0 done, -1 no answer or stopped, -2 the device refused the image.
		/// </summary>
		public unsafe int FWUpdate(string file, int imageType)
		{
			byte[] image = File.ReadAllBytes(file);
			if (m_fwupdateStatus != null)
				Module1.delete(m_fwupdateStatus);
			EnergyCamHost_FWUpdateStatusPrivate* pFWStatus = (EnergyCamHost_FWUpdateStatusPrivate*)Module1.malloc(sizeof(EnergyCamHost_FWUpdateStatusPrivate));
			pFWStatus->STOP_REQUEST = 0;
			pFWStatus->FINISHED = 0;
			m_fwupdateStatus = pFWStatus;

			int iRet = Module1.EnergyCamHost_FWUpdateStart(m_ctx, imageType, image.Length);
			fixed (byte* pImage = image)
			{
				for (int offset = 0; 0 == iRet && offset < image.Length; offset += FWBLOCK)
				{
					if (0 != Marshal.ReadByte((IntPtr)(&pFWStatus->STOP_REQUEST)))
						iRet = -1;
					else
						iRet = Module1.EnergyCamHost_FWUpdateWrite(m_ctx, pImage + offset, Math.Min(FWBLOCK, image.Length - offset));
				}
			}
			if (0 == iRet)
				iRet = Module1.EnergyCamHost_FWUpdateEnd(m_ctx);
			// StopFWUpdate frees the status once this is set, so it is the last access
			Marshal.WriteByte((IntPtr)(&pFWStatus->FINISHED), 1);
			return iRet;
		}

		/// <summary>
		/// Saves the device's last image into dir as a 32-bit BMP, "EC&lt;id&gt;_&lt;picture&gt;.bmp": in colour, or
		/// grey from the Y lines when bColour is false. Returns the picture number, -1 no answer.
		/// </summary>
		public unsafe int Log2BMPFile(string dir, bool bColour)
		{
			uint picture = 0;
			byte[] yuv = GetLastImage(ref picture);
			if (yuv == null)
				return -1;

			byte[] rgb = new byte[IMAGEWIDTH * IMAGELINES * 4];
			if (bColour)
			{
				fixed (byte* pRGB = rgb)
				fixed (byte* pYUV = yuv)
					YUV2RGB32(pRGB, pYUV);
			}
			else
			{
				for (int i = 0; i < IMAGEWIDTH * IMAGELINES; i++)
				{
					rgb[4 * i] = rgb[4 * i + 1] = rgb[4 * i + 2] = yuv[i];
					rgb[4 * i + 3] = 0xFF;
				}
			}

			// BITMAPFILEHEADER + BITMAPINFOHEADER, then the lines bottom-up as B, G, R, A
			int size = 54 + rgb.Length;
			using (BinaryWriter bmp = new BinaryWriter(File.Create(LogFileName(dir, picture, ".bmp"))))
			{
				bmp.Write((ushort)0x4D42);
				bmp.Write(size);
				bmp.Write(0);
				bmp.Write(54);
				bmp.Write(40);
				bmp.Write(IMAGEWIDTH);
				bmp.Write(IMAGELINES);
				bmp.Write((ushort)1);
				bmp.Write((ushort)32);
				bmp.Write(0);
				bmp.Write(rgb.Length);
				bmp.Write(2835);
				bmp.Write(2835);
				bmp.Write(0);
				bmp.Write(0);
				for (int y = IMAGELINES - 1; y >= 0; y--)
				{
					for (int x = 0; x < IMAGEWIDTH; x++)
					{
						int i = 4 * (y * IMAGEWIDTH + x);
						bmp.Write(rgb[i + 2]);
						bmp.Write(rgb[i + 1]);
						bmp.Write(rgb[i]);
						bmp.Write(rgb[i + 3]);
					}
				}
			}
			return (int)picture;
		}

		/// <summary>
		/// Saves the device's last image into dir as raw YUV, "EC&lt;id&gt;_&lt;picture&gt;.yuv": 80 Y lines of
		/// 320 bytes, then (bColour) 80 lines of interleaved U/V. Returns the picture number, -1 no answer.
		/// </summary>
		public unsafe int Log2YUVFile(string dir, bool bColour)
		{
			uint picture = 0;
			byte[] yuv = GetLastImage(ref picture);
			if (yuv == null)
				return -1;
			using (FileStream file = File.Create(LogFileName(dir, picture, ".yuv")))
				file.Write(yuv, 0, bColour ? yuv.Length : IMAGEWIDTH * IMAGELINES);
			return (int)picture;
		}

		/// <summary>The device's last 80 x 320 YUV image and its picture number; null when it does not answer.</summary>
		private unsafe byte[] GetLastImage(ref uint picture)
		{
			byte[] yuv = new byte[IMAGEWIDTH * IMAGELINES * 2];
			fixed (byte* pYUV = yuv)
				return 0 == Module1.EnergyCamHost_GetImage(m_ctx, pYUV, yuv.Length, ref picture) ? yuv : null;
		}

		/// <summary>
		/// Names an image file in dir, in the subfolder named after the last 4 characters of the
		/// serial number once GetSerialNumber gave it (where ECWin looks for images), and keeps a
		/// BMP for BrowseToLastBMP.
		/// </summary>
		private string LogFileName(string dir, uint picture, string extension)
		{
			if (m_SN.Length >= 4)
				dir = Directory.CreateDirectory(Path.Combine(dir, m_SN.Substring(m_SN.Length - 4))).FullName;
			string file = Path.Combine(dir, "EC" + m_SNID.ToString("X") + "_" + picture.ToString("D6") + extension);
			if (extension == ".bmp")
			{
				m_BMPDir = dir;
				m_LastBMPFile = file;
			}
			return file;
		}

		/// <summary>Opens the folder of path in the Explorer with the file selected; 0 OK, -1 it could not be started.</summary>
		public int BrowseToFile(string path)
		{
			try
			{
				Process.Start("explorer.exe", "/select,\"" + path + "\"");
				return 0;
			}
			catch (System.ComponentModel.Win32Exception)
			{
				return -1;
			}
		}

		/// <summary>The logger memory as the device sends it: the records, then their CRC-16 (2 bytes); null no answer.</summary>
		private unsafe byte[] ReadOCRLogger()
		{
			bool active = false, running = false, hasData = false;
			uint samples = 0, run = 0;
			if (0 != ActionGetSetOCRLogger(ref active, 0, ref running, false, ref hasData, ref samples, ref run, false))
				return null;
			byte[] data = new byte[samples * LOGGERRECORD + 2];
			int n;
			fixed (byte* p = data)
				n = Module1.EnergyCamHost_ReadOCRLogger(m_ctx, p, data.Length);
			if (n != data.Length)
				return null;
			return data;
		}

		/// <summary>
		/// Writes the logger samples as CSV. format: bit 0 clear "Run;Date;Time;Reading" (logger),
		/// set "Date;Reading" with date and time in one column (ESK); bit 1 only the last run, else all.
		/// German: ";" between columns and "," before the decimals, dates dd.MM.yyyy; else "," and ".",
		/// yyyy-MM-dd. Times are the device's UTC. checksumOK tells whether the data matched the
		/// device's CRC (the file is written anyway). 0 OK, -1 no answer.
		/// </summary>
		public unsafe int WriteOCRLoggerCSVFile(string file, ref bool checksumOK, bool german, int format)
		{
			byte[] log = ReadOCRLogger();
			if (log == null)
				return -1;
			int length = log.Length - 2;
			fixed (byte* p = log)
				checksumOK = CalcCrc16(p, (ushort)length) == BitConverter.ToUInt16(log, length);

			string sep = german ? ";" : ",", dec = german ? "," : ".", dateFormat = german ? "dd.MM.yyyy" : "yyyy-MM-dd";
			bool esk = (format & 1) != 0;
			int lastRun = 0;
			for (int i = 0; i < length; i += LOGGERRECORD)
				lastRun = Math.Max(lastRun, BitConverter.ToUInt16(log, i + 10));

			StringBuilder csv = new StringBuilder();
			csv.AppendLine(esk ? "Date" + sep + "Reading" : "Run" + sep + "Date" + sep + "Time" + sep + "Reading");
			for (int i = 0; i < length; i += LOGGERRECORD)
			{
				int run = BitConverter.ToUInt16(log, i + 10);
				if ((format & 2) != 0 && run != lastRun)
					continue;
				DateTime time = new DateTime(1970, 1, 1).AddSeconds(BitConverter.ToUInt32(log, i));
				string date = time.ToString(dateFormat, CultureInfo.InvariantCulture), clock = time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
				string reading = BitConverter.ToUInt32(log, i + 4) + dec + BitConverter.ToUInt16(log, i + 8).ToString("000");
				csv.AppendLine(esk ? date + " " + clock + sep + reading : run + sep + date + sep + clock + sep + reading);
			}
			File.WriteAllText(file, csv.ToString());
			return 0;
		}

		/// <summary>Writes the logger memory as the device sent it (records and CRC); 0 OK, -1 no answer.</summary>
		public int WriteOCRLoggerRAWFile(string file)
		{
			byte[] log = ReadOCRLogger();
			if (log == null)
				return -1;
			File.WriteAllBytes(file, log);
			return 0;
		}
	}
}
