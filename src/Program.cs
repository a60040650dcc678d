using System;
using System.Windows.Forms;
using ElmeRio;

/// <summary>
/// The program's start: shows a firmware definition, or programs the board from a HEX file.
/// </summary>
static class Program
{
	[STAThread]
	internal static int Main(string[] args)
	{
		if(args.Length == 1)
			return ShowDefinition(args[0]);
		if(args.Length == 3)
			return ProgramBoard(args[0], int.Parse(args[1]), args[2]);

		Console.WriteLine("usage: WELROTIA_Interface.exe FIRMWARE.xml");
		Console.WriteLine("       WELROTIA_Interface.exe PORT BAUD FIRMWARE.hex");
		return 1;
	}

	/// <summary>
	/// Loads the definition, fills every item from its register, and prints the trees and commands.
	/// </summary>
	static int ShowDefinition(string file)
	{
		FirmwareDefinition definition = new FirmwareDefinition();
		uint i;

		try
		{
			if(definition.XML_parse(file) == 0)
			{
				Console.WriteLine(file + " is not a firmware definition.");
				return 1;
			}
			definition.UpdateItemsFromRegisters(2);
		}
		catch(Exception ex)
		{
			Console.WriteLine(ex.Message);
			return 1;
		}

		Console.WriteLine(definition.GetName() + " (" + definition.GetID() + "): " + definition.GetDescription());
		Console.WriteLine("Config:");
		PrintTree(definition.GetConfigItems(), definition.GetConfigItemCount());
		Console.WriteLine("Data:");
		PrintTree(definition.GetDataItems(), definition.GetDataItemCount());
		Console.WriteLine("Commands:");
		for(i = 0; i < definition.GetCommandCount(); i++)
			Console.WriteLine("  " + definition.GetCommand((int)i).Address + " " + definition.GetCommand((int)i).Name);
		return 0;
	}

	static void PrintTree(FirmwareItem[] items, uint count)
	{
		uint i;

		for(i = 0; i < count; i++)
		{
			//a group's own slot is its parent index
			if(i == items[i].GetParentIndex())
			{
				Console.WriteLine("  " + items[i].Text);
				foreach(TreeNode node in items[i].Nodes)
					Console.WriteLine("    " + node.Text);
			}
		}
	}

	/// <summary>
	/// Programs and verifies the board in a ProgressView, which closes itself when full; gives 0
	/// on success, else STM32Programmer's status number.
	/// </summary>
	static int ProgramBoard(string port, int baud, string hex_file)
	{
		STM32Programmer programmer = new STM32Programmer();
		ProgressView view;
		int status = 0;

		programmer.OnStatusChange += Console.WriteLine;
		if(programmer.LoadFirmware(hex_file) == 10)
		{
			Console.WriteLine("Could not read " + hex_file);
			return 10;
		}
		if(programmer.OpenPort(port, baud) == 3)
		{
			Console.WriteLine("Could not open port " + port);
			return 3;
		}
		Console.WriteLine("Firmware size: " + programmer.FirmwareSizeKB + " KB");

		view = new ProgressView();
		view.SetMinimum(0);
		view.SetMaximum(100);
		programmer.OnProgressUpdate += view.SetProgress;
		view.Shown += delegate
		{
			status = programmer.ProgramDevice();
			if(status != 1)
				view.Close();
		};
		Application.Run(view);
		programmer.Close();

		return (status == 1) ? 0 : status;
	}
}
