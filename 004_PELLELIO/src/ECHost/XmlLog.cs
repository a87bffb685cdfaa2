using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace PELLELIO.ECHost
{
	/// <summary>
	/// The reading log that CECHost.Log2XMLFile and CwMBusHost.Log2XMLFile write: a root element
	/// &lt;readings&gt; holding one &lt;reading&gt; element per call, its attributes the call's arguments
	/// (time is when it was written, local):
	/// &lt;reading time="2024-05-01T12:00:00" reading="-----123.5--" value="123.456" swVersion="1.0.13693"
	/// gain="" selfCheck="" rssi="-70" readingId="12" digits="" scale="1000" image="" status="..." /&gt;
	/// </summary>
	internal static class XmlLog
	{
		/// <summary>
		/// Appends one entry to file (append false starts the file anew); 0 OK, -1 when the file cannot
		/// be read or written. The names follow the callers: reading = the formatted reading, value = the
		/// reading as read, swVersion = firmware or program version; the meter reader (003) passes gain,
		/// selfCheck (OCR quality), its interface error counter as rssi, digits as readingId, the picture
		/// counter as digits and the saved image as image; the collector program (001) passes RSSI,
		/// telegram number, value scale and the reading's status text.
		/// </summary>
		public static int Append(string file, string reading, string value, string swVersion, string gain, string selfCheck, string rssi, string readingId, string digits, int scale, string image, string status, bool append)
		{
			try
			{
				XDocument doc = append && File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("readings"));
				doc.Root.Add(new XElement("reading",
					new XAttribute("time", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
					new XAttribute("reading", reading),
					new XAttribute("value", value),
					new XAttribute("swVersion", swVersion),
					new XAttribute("gain", gain),
					new XAttribute("selfCheck", selfCheck),
					new XAttribute("rssi", rssi),
					new XAttribute("readingId", readingId),
					new XAttribute("digits", digits),
					new XAttribute("scale", scale),
					new XAttribute("image", image),
					new XAttribute("status", status)));
				doc.Save(file);
				return 0;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException)
			{
				return -1;
			}
		}
	}
}
