/*
 * Runs Program.Main end to end with its Console output caught. It covers programming a board
 * through a Python script that answers as the STM32 bootloader on a temporary port path, the exit
 * codes for bad ports, files and arguments, and printing a definition. RunMain runs Main on its
 * own STA thread and swaps the process-wide Console.Out for the duration of the call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The programming tests show a form: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
	/// <summary>
	/// Runs Program.Main as the program does, with Console output caught; fails instead of hanging.
	/// </summary>
	static int RunMain(out string output, params string[] args)
	{
		// Stays -1 if Main never sets it, such as when the join times out.
		int result = -1;
		StringWriter writer = new StringWriter();
		TextWriter console = Console.Out;
		// Windows Forms needs an STA thread, and [STAThread] only takes effect on the process
		// entry point, so the apartment is set here by hand.
		Thread thread = new Thread(() => result = Program.Main(args));
		// A background thread does not keep the test process alive if Main hangs past the timeout.
		thread.IsBackground = true;
		thread.SetApartmentState(ApartmentState.STA);
		Console.SetOut(writer);
		try
		{
			thread.Start();
			// A false Join after 60 seconds fails the test instead of blocking it.
			Assert.True(thread.Join(60000), "Program.Main did not return");
		}
		finally
		{
			// Restored in finally so a failed assert does not leave the shared Console writing
			// into this StringWriter.
			Console.SetOut(console);
		}
		output = writer.ToString();
		return result;
	}

	[Fact]
	public void ProgramsTheStandInDeviceAndClosesTheViewWhenFull()
	{
		// A unique temp path per run, which the script creates as its port.
		string port = Path.Combine(Path.GetTempPath(), "stm32-" + Guid.NewGuid().ToString("N"));
		string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/stm32_bootloader.py");
		ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + script + "\" " + port);
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		Process device = Process.Start(start);
		string output;
		try
		{
			// Polls up to 100 times 50 ms, about 5 seconds, for the script to create the port
			// before Main opens it.
			for (int i = 0; i < 100 && !File.Exists(port); i++)
				Thread.Sleep(50);

			// 40 records of 16 bytes: 640 bytes, merged into writes of at most 240.
			Assert.Equal(0, RunMain(out output, port, "115200", STM32ProgrammerTests.WriteHex(40)));
		}
		finally
		{
			// Killed even on failure so the script never outlives the test; its buffered output is
			// still read below.
			device.Kill();
		}
		Assert.Contains("Programming and Verification Complete", output);
		string lines = device.StandardOutput.ReadToEnd();
		// Writes go out as 240, 240 and 160 bytes at 0x08000000, 0x080000F0 and 0x080001E0, each
		// read back before the next write.
		Assert.Contains("erase\nwrite 0x08000000 240\nread 0x08000000 240\nwrite 0x080000F0 240\n", lines);
		Assert.Contains("write 0x080001E0 160\nread 0x080001E0 160\n", lines);
	}

	[Fact]
	public void ProgrammingStopsWithTheProgrammersStatusNumbers()
	{
		string output;
		string hex = FirmwareDefinitionTests.DataFile("Firmware.hex");

		// A port that cannot be opened gives 3; the missing HEX file gives 10 even with /dev/null,
		// since the firmware is loaded before the port is opened.
		Assert.Equal(3, RunMain(out output, Path.Combine(Path.GetTempPath(), "no-such-port"), "115200", hex));
		Assert.Equal(10, RunMain(out output, "/dev/null", "115200", Path.Combine(Path.GetTempPath(), "missing.hex")));
		Assert.Equal(1, RunMain(out output));
		Assert.Contains("usage:", output);

		STM32Programmer programmer = new STM32Programmer();
		string status = null;
		programmer.OnStatusChange += delegate(string text) { status = text; };
		programmer.LoadFirmware(hex);
		// Calling ProgramDevice without OpenPort returns 2 and reports the failed bootloader
		// connection.
		Assert.Equal(2, programmer.ProgramDevice());
		Assert.Equal("Failed to connect to bootloader", status);
	}

	[Fact]
	public void ShowsADefinitionWithItemValuesInTitles()
	{
		string output;

		Assert.Equal(0, RunMain(out output, FirmwareDefinitionTests.DataFile("Firmware.xml")));
		Assert.Contains("Sensor Board (SB-2): Test definition", output);
		// The file's registers are never set here, so every title shows 0.
		Assert.Contains("  Settings\n    (0) Enable\n    (0) Mode\n", output);
		Assert.Contains("    Tilt (0)\n", output);
		Assert.Contains("  129 SAVE", output);

		Assert.Equal(1, RunMain(out output, FirmwareDefinitionTests.WriteTemp("<OTHER/>")));
		Assert.Contains("is not a firmware definition", output);
	}
}
