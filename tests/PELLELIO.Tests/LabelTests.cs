using System;
using System.IO;
using Xunit;

namespace PELLELIO.Tests
{
	using CLabel = PELLELIO.CLabel.CLabel;

	public class LabelTests : IDisposable
	{
		readonly string appPath = Directory.CreateTempSubdirectory("h8-label-").FullName;

		public void Dispose() { Directory.Delete(appPath, true); }

		static int Create(CLabel label, string kind, string appPath) => kind switch
		{
			"EC2" => label.CreateCELabelFileEC2(appPath, AppContext.BaseDirectory),
			"EC14JALBETIX" => label.CreateCELabelFileEC14JALBETIX(appPath, AppContext.BaseDirectory),
			"EC14TALDEZA" => label.CreateCELabelFileEC14TALDEZA(appPath, AppContext.BaseDirectory),
			_ => label.CreateCELabelFileEC24TALDEZA(appPath, AppContext.BaseDirectory),
		};

		[Theory]
		[InlineData("A4+", "A4Plus", "EC2")]
		[InlineData("Mach4", "Mach4", "EC14JALBETIX")]
		[InlineData("Mach4", "Mach4", "EC14TALDEZA")]
		[InlineData("Mach4", "Mach4", "EC24TALDEZA")]
		public void LabelFileHoldsTheStoredFields(string printer, string printerKind, string kind)
		{
			CLabel label = new CLabel(printer, "COM9", 115200, 1003, "0100-2345-6789-ABCD", "00112233", "JALB", 0x1A2B3C4DL);
			Assert.Equal(0, Create(label, kind, appPath));
			Assert.Equal("LABEL=" + kind + "\r\nPRINTER=" + printerKind + "\r\nPRODUCTID=1003\r\nSN=0100-2345-6789-ABCD\r\nKEY=00112233\r\nOEM=JALB\r\nWMBUSIDENT=1A2B3C4D\r\n",
				File.ReadAllText(Path.Combine(appPath, "Label", kind + ".txt")));
		}

		[Fact]
		public void PrintingSendsTheLabelToThePrinterFound()
		{
			LabelPrinter printer = Module1.Printer(15);
			printer.Received.Clear();
			CLabel probe = new CLabel();
			Assert.True(probe.GetPrinterFirmwareVersion("COM15", 9600) <= 0);
			Assert.True(probe.GetPrinterFirmwareVersion("COM15", 115200) > 0);

			CLabel label = new CLabel("Mach4", "COM15", 115200, 1000, "SN1", "0", "0", 7L);
			int error = label.CreateCELabelFileEC2(appPath, AppContext.BaseDirectory);
			string file = Path.Combine(appPath, "Label", "EC2.txt");
			byte[] sent = File.ReadAllBytes(file);
			label.PrintLabelFiles(appPath, error, false);
			Assert.Equal(sent, printer.Received.ToArray());
			Assert.False(File.Exists(file));
		}

		[Fact]
		public void NoPrinterOnThePortIsNotFound()
		{
			CLabel probe = new CLabel();
			Assert.True(probe.GetPrinterFirmwareVersion("COM30", 115200) <= 0);
		}

		[Fact]
		public void FailedLabelIsNotPrinted()
		{
			LabelPrinter printer = Module1.Printer(Devices.Printer);
			printer.Received.Clear();
			CLabel label = new CLabel("Mach4", "COM9", 115200, 0, "SN2", "K", "O", 0L);
			string notAFolder = Path.Combine(appPath, "file");
			File.WriteAllText(notAFolder, "");
			Assert.Equal(-1, label.CreateCELabelFileEC2(notAFolder, AppContext.BaseDirectory));

			Assert.Equal(0, label.CreateCELabelFileEC2(appPath, AppContext.BaseDirectory));
			label.PrintLabelFiles(appPath, -1, false);
			Assert.Empty(printer.Received);
			Assert.Empty(Directory.GetFiles(Path.Combine(appPath, "Label")));
		}
	}
}
