/*
 * Builds Intel HEX files of a chosen number of 16-byte records and checks that
 * STM32Programmer.LoadFirmware counts only data bytes, reports its ready status, and returns 10
 * for a missing or malformed file.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class STM32ProgrammerTests
{
	/// <summary>
	/// Writes a HEX file: a type 04 record of 0x0800, then adjacent 16-byte data records from
	/// 0x08000000, then the end record.
	/// </summary>
	internal static string WriteHex(int records)
	{
		StringBuilder text = new StringBuilder(":020000040800F2\n");
		for (int r = 0; r < records; r++)
		{
			// Bytes are length, two address bytes, record type 0 left as zero, then 16 data bytes.
			byte[] record = new byte[20];
			record[0] = 16;
			record[1] = (byte)(r * 16 >> 8);
			record[2] = (byte)(r * 16);
			for (int i = 0; i < 16; i++)
				record[4 + i] = (byte)(r * 16 + i + 1);
			int sum = 0;
			foreach (byte b in record)
				sum += b;
			// The checksum is the two's complement of the byte sum: record 0 sums to 16+136=152,
			// so its checksum is 0x68.
			text.Append(":" + BitConverter.ToString(record).Replace("-", "") + ((byte)-sum).ToString("X2") + "\n");
		}
		text.Append(":00000001FF\n");
		return FirmwareDefinitionTests.WriteTemp(text.ToString());
	}

	[Fact]
	public void LoadFirmwareCountsDataBytesAndReportsAMissingOrBrokenFile()
	{
		STM32Programmer programmer = new STM32Programmer();
		string status = null;
		programmer.OnStatusChange += delegate(string text) { status = text; };

		// 64 records of 16 bytes are 1024 bytes, exactly 1.0 KB; the 04 and end records add
		// nothing.
		Assert.Equal(1, programmer.LoadFirmware(WriteHex(64)));
		Assert.Equal(1.0, programmer.FirmwareSizeKB);
		Assert.Equal("Firmware Loaded - Ready to Program.", status);

		Assert.Equal(10, programmer.LoadFirmware(Path.Combine(Path.GetTempPath(), "missing.hex")));
		// A valid file followed by an extra empty line is treated as broken and also gives 10.
		Assert.Equal(10, programmer.LoadFirmware(FirmwareDefinitionTests.WriteTemp(File.ReadAllText(WriteHex(1)) + "\n")));
	}
}
