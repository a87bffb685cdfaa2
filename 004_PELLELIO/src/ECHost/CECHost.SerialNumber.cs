using System;
using System.Globalization;

namespace PELLELIO.ECHost
{
	/// <summary>Result codes of SerialNumber2ID: T_OK, or decoded with 1, 2 (or 3) corrected errors; 4 and up: not decodable.</summary>
	public static class CTYPE
	{
		public const int T_OK = 0;
		public const int T_NOK_PARAM_ERROR = 1;
		public const int T_NOK_MBUS_PARITY_ME = 2;
		public const int T_NOK_NO_ANSWERFRAME = 3;
	}

	public partial class CECHost
	{
		// Serial number format: 19 characters of the alphabet below (5 bits each, file-name safe,
		// case-insensitive). They are a Reed-Solomon code word over GF(32) (x^5 + x^2 + 1): 14 data
		// symbols, HW code (5 bits), cable flag (1 bit) and the 64-bit device id, most significant
		// bit first, followed by 5 check symbols (roots alpha^1..alpha^5). Up to two wrong
		// characters are corrected and counted; more are reported as not decodable.
		private const string SNALPHABET = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
		private const int SNLENGTH = 19, SNDATA = 14, SNCHECK = 5, SNUNDECODABLE = 4;
		private static readonly int[] GFExp = new int[62], GFLog = new int[32];

		static CECHost()
		{
			for (int i = 0, x = 1; i < 31; i++, x = (x << 1) ^ ((x & 0x10) != 0 ? 0x25 : 0))
			{
				GFExp[i] = GFExp[i + 31] = x;
				GFLog[x] = i;
			}
		}

		private static int GFMul(int a, int b)
		{
			return (a == 0 || b == 0) ? 0 : GFExp[GFLog[a] + GFLog[b]];
		}

		/// <summary>Syndromes S1..S5 of a word: the word's polynomial (last character x^0) at alpha^1..alpha^5.</summary>
		private static int[] SNSyndrome(int[] word)
		{
			int[] s = new int[SNCHECK];
			for (int p = 0; p < SNLENGTH; p++)
				SNAddError(s, p, word[p]);
			return s;
		}

		/// <summary>Adds to the syndromes s what a symbol v at position p contributes.</summary>
		private static void SNAddError(int[] s, int p, int v)
		{
			for (int j = 0; j < SNCHECK; j++)
				s[j] ^= GFMul(v, GFExp[((j + 1) * (SNLENGTH - 1 - p)) % 31]);
		}

		private static string SNEncode(long id, byte cable, int hwCode)
		{
			int[] word = new int[SNLENGTH];
			ulong hi = (ulong)(((hwCode & 0x1F) << 1) | (cable > 0 ? 1 : 0));
			for (int i = 0; i < SNDATA; i++)
			{
				int shift = 5 * (SNDATA - 1 - i);
				ulong bits = shift >= 64 ? hi >> (shift - 64) : ((ulong)id >> shift) | (shift == 60 ? hi << 4 : 0);
				word[i] = (int)(bits & 0x1F);
			}
			// check symbols: remainder of data * x^5 divided by g(x) = (x - a)(x - a^2)...(x - a^5)
			int[] g = { 1 };
			for (int j = 1; j <= SNCHECK; j++)
			{
				int[] n = new int[g.Length + 1];
				for (int k = 0; k < g.Length; k++)
				{
					n[k] ^= g[k];
					n[k + 1] ^= GFMul(g[k], GFExp[j]);
				}
				g = n;
			}
			int[] rem = new int[SNLENGTH];
			Array.Copy(word, rem, SNDATA);
			for (int i = 0; i < SNDATA; i++)
				if (rem[i] != 0)
				{
					int f = rem[i];
					for (int k = 0; k < g.Length; k++)
						rem[i + k] ^= GFMul(g[k], f);
				}
			Array.Copy(rem, SNDATA, word, SNDATA, SNCHECK);
			char[] sn = new char[SNLENGTH];
			for (int i = 0; i < SNLENGTH; i++)
				sn[i] = SNALPHABET[word[i]];
			return new string(sn);
		}

		/// <summary>
		/// Decodes a 19-character serial number into "0x" + id (X08), cable flag and HW code; returns
		/// the number of corrected characters (CTYPE), or 4 when it cannot be decoded.
		/// </summary>
		public long SerialNumber2ID(ref string sn, ref byte cable, ref int hwCode)
		{
			if (sn == null || sn.Length != SNLENGTH)
				return SNUNDECODABLE;
			int[] word = new int[SNLENGTH], read = new int[SNLENGTH];
			for (int i = 0; i < SNLENGTH; i++)
			{
				// a character outside the alphabet is a wrong character: 0 stands in for it
				read[i] = SNALPHABET.IndexOf(char.ToUpperInvariant(sn[i]));
				word[i] = Math.Max(read[i], 0);
			}
			if (SNCorrect(word) < 0)
				return SNUNDECODABLE;
			int errors = 0;
			for (int i = 0; i < SNLENGTH; i++)
				if (word[i] != read[i])
					errors++;
			if (errors > 2)
				return SNUNDECODABLE;
			ulong id = 0;
			for (int i = 2; i < SNDATA; i++)
				id = (id << 5) | (uint)word[i];
			int top = (word[0] << 5) | word[1];
			id |= (ulong)(top & 0xF) << 60;
			cable = (byte)((top >> 4) & 1);
			hwCode = (top >> 5) & 0x1F;
			m_SNIDoutofCalc = (long)id;
			sn = "0x" + ((long)id).ToString("X08");
			return errors;
		}

		/// <summary>Corrects up to two wrong symbols in place; returns how many, or -1 when more are wrong.</summary>
		private static int SNCorrect(int[] word)
		{
			int[] s = SNSyndrome(word);
			if (Array.TrueForAll(s, x => x == 0))
				return 0;
			for (int p1 = 0; p1 < SNLENGTH; p1++)
				for (int v1 = 1; v1 < 32; v1++)
				{
					int[] r1 = (int[])s.Clone();
					SNAddError(r1, p1, v1);
					if (Array.TrueForAll(r1, x => x == 0))
					{
						word[p1] ^= v1;
						return 1;
					}
					for (int p2 = p1 + 1; p2 < SNLENGTH; p2++)
						for (int v2 = 1; v2 < 32; v2++)
						{
							int[] r2 = (int[])r1.Clone();
							SNAddError(r2, p2, v2);
							if (Array.TrueForAll(r2, x => x == 0))
							{
								word[p1] ^= v1;
								word[p2] ^= v2;
								return 2;
							}
						}
				}
			return -1;
		}

		/// <summary>
		/// Serial number of a device: mode 0 encodes the id "0x" + 8 to 16 hex digits given in sn with
		/// cable flag and HW code, mode 1 that of the connected device. The result is written into sn;
		/// 0 OK, -1 no id.
		/// </summary>
		public int GetSerialNumber(ref string sn, int mode, byte cable, int hwCode)
		{
			long id;
			if (mode == 1)
			{
				id = GetSerialID();
				cable = (byte)(IsCableVersion() ? 1 : 0);
				hwCode = GetHWCode();
			}
			else if (sn == null || !sn.StartsWith("0x") || sn.Length < 10 || sn.Length > 18
				|| !long.TryParse(sn.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out id))
				return -1;
			if (id == 0)
				return -1;
			sn = SNEncode(id, cable, hwCode);
			if (mode == 1)
				m_SN = sn;
			return 0;
		}

		/// <summary>
		/// wM-Bus ident of the device's id (GetSerialID), or without a device of the id last decoded
		/// (SerialNumber2ID): its last eight decimal digits, as BCD when bBCD is set.
		/// </summary>
		public uint GetwMBUSIdentNumber(bool bBCD)
		{
			ulong ident = (ulong)(m_SNID != 0 ? m_SNID : m_SNIDoutofCalc) % 100000000UL;
			return bBCD ? Convert.ToUInt32(ident.ToString(), 16) : (uint)ident;
		}

		/// <summary>
		/// Logger key of a device: CRC-16 over the serial id's low 32 bits as 8 bytes followed by the
		/// 4 bytes of the build, both least significant byte first. The upper 32 bits of the id count
		/// as zero, so the id cut to 32 bits (ECWin) gives the same key as the whole id (ECSN).
		/// </summary>
		public unsafe ushort CalcLoggerCRC(long serialId, uint build)
		{
			byte* data = stackalloc byte[12];
			for (int i = 0; i < 8; i++)
				data[i] = (byte)((serialId & 0xFFFFFFFFL) >> (8 * i));
			for (int i = 0; i < 4; i++)
				data[8 + i] = (byte)(build >> (8 * i));
			return CalcCrc16(data, 12);
		}

		/// <summary>Two-digit checksum (0-99) of a logger feature key: its CRC-16 modulo 100.</summary>
		public unsafe byte CalcLoggerCRCChecksum(int feature)
		{
			return (byte)(CalcCrc16((byte*)&feature, 4) % 100);
		}
	}
}
