/*
 * Checks FirmwareDefinition against a definition file copied beside the test binaries. It covers
 * parsing of the header, the flat item arrays whose entries are also the tree nodes, the registers
 * and the commands, and it checks that files breaking the format are refused. It also checks both
 * directions between 32-bit register contents and item values. Each test loads a fresh definition,
 * so register contents set in one test never reach another. Values are set with
 * SetRegisterContents or item setters, then pushed through UpdateItemsFromRegisters or
 * UpdateRegistersFromItems before titles, values or registers are read back.
 */
using System;
using System.IO;
using Xunit;

public class FirmwareDefinitionTests
{
	/// <summary>
	/// Resolves a data file against the test run's base directory, so the XML and HEX files must be
	/// copied to the build output.
	/// </summary>
	internal static string DataFile(string name)
	{
		return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
	}

	/// <summary>
	/// Fails the calling test at once unless XML_parse returns 1, the success value every test here
	/// relies on.
	/// </summary>
	static FirmwareDefinition Load()
	{
		FirmwareDefinition definition = new FirmwareDefinition();
		Assert.Equal(1, definition.XML_parse(DataFile("Firmware.xml")));
		return definition;
	}

	/// <summary>
	/// Each call gets a fresh temporary name and the file is left in place, so tests in all classes
	/// can build malformed inputs without clashing.
	/// </summary>
	internal static string WriteTemp(string text)
	{
		string path = Path.GetTempFileName();
		File.WriteAllText(path, text);
		return path;
	}

	[Fact]
	public void LoadsHeaderItemsRegistersAndCommands()
	{
		FirmwareDefinition definition = Load();

		Assert.Equal("Sensor Board", definition.GetName());
		Assert.Equal("SB-2", definition.GetID());
		Assert.Equal("Test definition", definition.GetDescription());

		// The Settings group sits in slot 0 and its six children in slots 1 to 6, matching
		// Nodes.Count below.
		Assert.Equal(7u, definition.GetConfigItemCount());
		FirmwareItem settings = definition.GetConfigItem(0);
		Assert.Equal("Settings", settings.Text);
		Assert.Equal(6, settings.Nodes.Count);
		// The flat array and the tree share objects: slot 2 is the group's second child because
		// slot 0 is the group itself.
		Assert.Same(definition.GetConfigItem(2), settings.Nodes[1]);
		FirmwareItem mode = definition.GetConfigItem(2);
		Assert.Equal("Mode", mode.GetBaseText());
		// A child's parent index is the array slot of its group; PrintTree in Program treats an
		// item whose parent index equals its own slot as a group.
		Assert.Equal(0u, mode.GetParentIndex());
		Assert.Equal("option", mode.GetDataType());
		Assert.Equal(2u, mode.GetOptionCount());
		Assert.Equal("Slow", mode.GetFirmwareOption(1).Name);
		// Option 1 is named Slow and carries value 2, so an option's index and its value differ.
		Assert.Equal(2u, mode.GetFirmwareOption(1).Value);
		Assert.Equal("Turns the sensor on", definition.GetConfigItem(1).ToolTipText);
		Assert.Equal(0.5f, definition.GetConfigItem(5).GetScaleFactor());

		Assert.Equal(3u, definition.GetDataItemCount());
		Assert.Equal(2, definition.GetDataItem(0).Nodes.Count);
		Assert.Equal("Tilt", definition.GetDataItem(2).Text);
		Assert.Equal(17u, definition.GetDataItem(2).GetAddress());

		Assert.Equal("CONTROL", definition.GetRegister(0).Name);
		Assert.Equal("TILT", definition.GetRegister(17).Name);
		// An address not declared in the file gives null rather than an empty register.
		Assert.Null(definition.GetRegister(3));

		Assert.Equal(2u, definition.GetCommandCount());
		Assert.Equal("SAVE", definition.GetCommandName(129));
		Assert.Equal(128u, definition.GetCommandAddress("RESET"));
		// Lookups of an unknown command give an empty name or address 0 instead of throwing.
		Assert.Equal("", definition.GetCommandName(7));
		Assert.Equal(0u, definition.GetCommandAddress("NONE"));
	}

	[Fact]
	public void RejectsFilesThatBreakTheDefinitionRules()
	{
		// A wrong root tag makes XML_parse return 0 without throwing, while the broken files below
		// throw Exception with a message.
		Assert.Equal(0, new FirmwareDefinition().XML_parse(WriteTemp("<OTHER name=\"x\" id=\"1\" description=\"d\"/>")));

		Exception e = Assert.Throws<Exception>(() => new FirmwareDefinition().XML_parse(WriteTemp(
			"<WELROTIA_FIRMWARE name=\"x\" id=\"1\" description=\"d\"><DataGroup><ConfigItem/></DataGroup></WELROTIA_FIRMWARE>")));
		Assert.Equal("Error: <ConfigItem> tag parent must be <ConfigGroup>", e.Message);

		e = Assert.Throws<Exception>(() => new FirmwareDefinition().XML_parse(WriteTemp(
			"<WELROTIA_FIRMWARE name=\"x\" id=\"1\" description=\"d\"><Register address=\"256\"/></WELROTIA_FIRMWARE>")));
		// Address 256 lies outside the accepted register range and is refused while parsing.
		Assert.Equal("Invalid register address specified in XML file.", e.Message);

		// Replacing each of 500 dashes builds 500 empty Command tags, past the command limit.
		e = Assert.Throws<Exception>(() => new FirmwareDefinition().XML_parse(WriteTemp(
			"<WELROTIA_FIRMWARE name=\"x\" id=\"1\" description=\"d\">" + new String('-', 500).Replace("-", "<Command/>") + "</WELROTIA_FIRMWARE>")));
		Assert.Equal("Number of commands exceeded the maximum allowed.", e.Message);
	}

	[Fact]
	public void FillsItemsFromRegistersAndShowsValuesInTitles()
	{
		FirmwareDefinition definition = Load();
		// Enable 1, Mode 2 and Rate 0x1234, with the bits around them set.
		definition.SetRegisterContents(0, 0xFF1234F5);
		// Offset 0xFFFE, Gain 0xFFFA.
		definition.SetRegisterContents(1, 0xFFFAFFFE);
		// Register 2 holds the raw IEEE 754 bits of 1.25f, which the float item in config slot 6
		// reads back unchanged.
		definition.SetRegisterContents(2, BitConverter.ToUInt32(BitConverter.GetBytes(1.25f), 0));
		// All ones reads as 4294967295 for the unsigned Counter, while 0xFFFFFFF9 reads as -7 for
		// Tilt, so each item's type decides the sign.
		definition.SetRegisterContents(16, 0xFFFFFFFF);
		definition.SetRegisterContents(17, 0xFFFFFFF9);

		definition.UpdateItemsFromRegisters(2);

		// Group titles carry no value; config items show the value before the name and data items
		// after it.
		Assert.Equal("Settings", definition.GetConfigItem(0).Text);
		Assert.True(definition.GetConfigItem(1).GetBinaryData());
		Assert.Equal("(1) Enable", definition.GetConfigItem(1).Text);
		Assert.Equal("(2) Mode", definition.GetConfigItem(2).Text);
		Assert.Equal("(4660) Rate", definition.GetConfigItem(3).Text);
		// 0xFFFE in register 1's low half is sign-extended to -2.
		Assert.Equal(-2, definition.GetConfigItem(4).GetIntData());
		Assert.Equal("(-2) Offset", definition.GetConfigItem(4).Text);
		// Gain's field 0xFFFA is -6, multiplied by the scale factor 0.5 to give -3.
		Assert.Equal("(-3) Gain", definition.GetConfigItem(5).Text);
		Assert.Equal(1.25f, definition.GetConfigItem(6).GetFloatData());
		Assert.Equal("Readings", definition.GetDataItem(0).Text);
		Assert.Equal(0xFFFFFFFFu, definition.GetDataItem(1).GetUIntData());
		Assert.Equal("Counter (4294967295)", definition.GetDataItem(1).Text);
		Assert.Equal("Tilt (-7)", definition.GetDataItem(2).Text);
	}

	[Fact]
	public void WritesItemValuesIntoTheirFieldsAndKeepsOtherBits()
	{
		FirmwareDefinition definition = Load();
		// Bits 3-7 and the top byte are preset so the test sees that writing the fields leaves
		// them alone.
		definition.SetRegisterContents(0, 0xFF0000F8);
		definition.GetConfigItem(1).SetBinaryData(true);
		// The selection is written as the field value itself: 1 lands in bits 1-2 as 01, so with
		// Enable in bit 0 the low byte goes from 0xF8 to 0xFB.
		definition.GetConfigItem(2).SetOptionSelection(1);
		// 0xABCD fills bits 8-23 while the 0xFF top byte stays, giving 0xFFABCDFB below.
		definition.GetConfigItem(3).SetUIntData(0xABCD);
		definition.GetConfigItem(4).SetIntData(-2);
		// -2.8 / 0.5 rounds to -6.
		definition.GetConfigItem(5).SetFloatData(-2.8f);
		definition.GetConfigItem(6).SetFloatData(1.25f);

		definition.UpdateRegistersFromItems();

		Assert.Equal(0xFFABCDFBu, definition.GetRegister(0).Contents);
		// Gain's -6 is stored as 0xFFFA in the high half and Offset's -2 as 0xFFFE in the low
		// half.
		Assert.Equal(0xFFFAFFFEu, definition.GetRegister(1).Contents);
		// 1.25 is binary 1.01 times 2^0, so exponent 127 (0x3F800000) plus mantissa 0x200000 gives
		// 0x3FA00000.
		Assert.Equal(0x3FA00000u, definition.GetRegister(2).Contents);
	}

	[Fact]
	public void DuplicateCopiesValuesAndTitle()
	{
		FirmwareDefinition definition = Load();
		// 0x4 sets only bit 2, the Mode field's high bit, so Mode reads 2.
		definition.SetRegisterContents(0, 0x4);
		definition.UpdateItemsFromRegisters(0);
		FirmwareItem mode = definition.GetConfigItem(2);

		FirmwareItem copy = mode.Duplicate();

		Assert.NotSame(mode, copy);
		Assert.Equal("(2) Mode", copy.Text);
		Assert.Equal(mode.Name, copy.Name);
		Assert.Equal(2u, copy.GetOptionSelection());
		Assert.Equal(mode.GetBits(), copy.GetBits());
		Assert.Equal(mode.GetStart(), copy.GetStart());
		Assert.Equal("option", copy.GetDataType());
		Assert.Equal("left", copy.GetValueAlign());
		// The copy is a new object with the same title, layout and selection, but its options are
		// the very objects of the source.
		Assert.Same(mode.GetFirmwareOption(1), copy.GetFirmwareOption(1));
	}
}
