/*
 * Loads a firmware definition from XML into fixed-size arrays of config items, data items,
 * commands and 256 registers, then converts between raw 32-bit register contents and the typed
 * values of the items. XML_parse checks for exactly one firmware element and reads its header
 * attributes. ExtractXMLRecursive then walks the tree, creating each group, item, register,
 * command or option before descending into it, so that SetData can put leaf text into the most
 * recently created object. Each non-group item names a bit field by register address, start bit
 * and width. Once registers are filled through SetRegisterContents, UpdateItemsFromRegisters
 * decodes those fields into items, and UpdateRegistersFromItems packs config values back into
 * their registers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

//this class parcels out information from the xml file to the other classes
public partial class FirmwareDefinition 
{
	//variables used for recursive xml extraction
	UInt32 DataParentIndex;
	/// <summary>
	/// With DataParentIndex above, this is the array slot of the most recently created group. Each
	/// item that follows gets it as ParentIndex and is added to that group's child nodes.
	/// </summary>
	UInt32 ConfigParentIndex;

	/// <summary>
	/// Address of the last Register element; SetData writes that register's Name and Description
	/// text here.
	/// </summary>
	int CurrentRegisterAddress;

	//loaded from the xml file
	String  Description;
    String  Name;
    String  ID;

	/// <summary>
	/// Each count is the number of filled slots. A new object goes in at its count, and SetData
	/// writes to count minus one.
	/// </summary>
	UInt32 DataItemCount;
	UInt32 ConfigItemCount;
	UInt32 CommandCount;

	FirmwareItem[] DataItems;
	FirmwareItem[] ConfigItems;
	FirmwareRegister[] Registers;
	FirmwareCommand[] Commands;

	/// <summary>
	/// Capacities are fixed here: 500 slots per list and 256 registers, one for each address from 0
	/// to 255. CommandCount is not set and starts at its default of 0. No count is ever reset, so a
	/// second XML_parse on the same instance adds after what the first one stored.
	/// </summary>
	public FirmwareDefinition()
	{
		DataItems = new FirmwareItem[500];
		ConfigItems = new FirmwareItem[500];
		Registers = new FirmwareRegister[256];
		Commands = new FirmwareCommand[500];

		ConfigItemCount = 0;
		DataItemCount = 0;
		CurrentRegisterAddress = 0;
	}

	/// <summary>
	/// Returns 0 when the file does not hold exactly one WELROTIA_FIRMWARE element and 1 after
	/// loading; load errors and missing header attributes are rethrown.
	/// </summary>
	public int XML_parse(string file)
    {
        XmlNodeList scripts;

        XmlDocument doc = null;
		XmlNode current_node = null;

		scripts = null;
		current_node = null;

		doc = new XmlDocument();
		// With no resolver set, Load fetches no external DTDs or entities.
		doc.XmlResolver = null;
		try
		{
			doc.Load(file);
		}
		catch(Exception ex )
		{
			throw ex;
		}

		scripts = doc.GetElementsByTagName("WELROTIA_FIRMWARE");

		int count = scripts.Count;
		
		if(count != 1)
			return 0;

		try
		{
			Description	= scripts.Item(0).Attributes.GetNamedItem("description").Value;
			Name 		= scripts.Item(0).Attributes.GetNamedItem("name").Value;
			ID 			= scripts.Item(0).Attributes.GetNamedItem("id").Value;
		}
		catch(Exception ex)
		{
			throw ex;
		}
		
		// The walk starts at the root element, which need not be the element matched above; the
		// root's own parent is the document node.
		current_node = doc.DocumentElement;
		ExtractXMLRecursive(current_node);

		return 1;
	}	

	//retrieves the common description, version, etc. from the XML file
	public String GetDescription() { return Description; }
	public String GetName() { return Name; }
	public String GetID() { return ID; }
	public UInt32 GetDataItemCount() { return DataItemCount; }
	public UInt32 GetConfigItemCount() { return ConfigItemCount; }
	
	public FirmwareItem GetConfigItem(int index)
	{
		return ConfigItems[index];
	}

	public FirmwareItem GetDataItem(int index)
	{
		return DataItems[index];
	}

	public FirmwareCommand GetCommand(int index)
	{
		return Commands[index];
	}

	public uint GetCommandCount()
	{
		return CommandCount;
	}

    public FirmwareItem[] GetConfigItems()
	{
		return ConfigItems;
	}

	public FirmwareItem[] GetDataItems()
	{
		return DataItems;
	}

	public FirmwareCommand[] GetCommands()
	{
		return Commands;
	}

	/// <summary>
	/// Linear scan over the filled slots; the first command with a matching address wins, and an
	/// empty string means none matched.
	/// </summary>
	public string GetCommandName(uint address)
	{
		uint i;

		for(i=0;i<CommandCount;i++)
		{
			if(Commands[i].Address == address)
				return Commands[i].Name;
		}

		return "";

	}

	/// <summary>
	/// Returns the address of the first name match. A result of 0 comes back both when nothing
	/// matches and for a command whose address is 0.
	/// </summary>
	public uint GetCommandAddress(string text)
	{
		uint i;

		for(i=0;i<CommandCount;i++)
		{
			if(Commands[i].Name == text)
				return Commands[i].Address;
		}

		return 0;

	}
	
	/// <summary>
	/// Walks config items only, calling UpdateRegisterFromItem for each one; group slots are
	/// skipped inside that call because they carry no field.
	/// </summary>
	public void UpdateRegistersFromItems()
	{
		uint i;

		for(i = 0;i<ConfigItemCount;i++)
		{
			this.UpdateRegisterFromItem((int)i, 0);
		}
	}

	/// <summary>
	/// update_type 0 decodes config items, 1 decodes data items and 2 decodes both; any other value
	/// does nothing. Every register an item points to must exist, because its Contents are read.
	/// </summary>
	public void UpdateItemsFromRegisters(int update_type)
	{
		uint i;

		if(update_type == 0 || update_type == 2)
		{
			for(i = 0;i < ConfigItemCount;i++)
			{
				this.UpdateItemFromRegister((int)i, 0);
			}
		}
		if(update_type == 1 || update_type == 2)
		{
			for(i = 0;i< DataItemCount;i++)
			{
				this.UpdateItemFromRegister((int)i, 1);
			}
		}
	}

	/// <summary>
	/// Reads the item's field, Bits bits from bit Start of its register, into the value its
	/// DataType names and shows it in the title.
	/// </summary>
	public void UpdateItemFromRegister(int index, int type)
	{
		FirmwareItem item;
		UInt32 field;
		Int32 signed_field;
		int bits;
		string data_type;

		item = GetFieldItem(index, type);
		if(item == null)
			return;

		bits = (int)item.GetBits();
		// Shifts the field down to bit 0 and masks it; for example, contents 0x00E0 with Start 4
		// and Bits 4 gives 0xE.
		field = (Registers[item.GetAddress()].Contents >> (int)item.GetStart()) & GetFieldMask(bits);
		//sign-extended from the field's top bit
		signed_field = (Int32)(field << (32 - bits)) >> (32 - bits);
		// data_type picks which value slot receives the field. For example, a 16-bit float field
		// with ScaleFactor 0.01 and raw value 0xFF9C is -100 signed, which becomes -1.0.
		data_type = item.GetDataType();

		if(data_type == "binary" || data_type == "en/dis")
			item.SetBinaryData(field != 0);
		else if(data_type == "uint16" || data_type == "uint32")
			item.SetUIntData(field);
		else if(data_type == "int16" || data_type == "int32")
			item.SetIntData(signed_field);
		else if(data_type == "option")
			item.SetOptionSelection(field);
		else if(data_type == "float")
		{
			//a whole register holds an IEEE-754 single, a narrower field a scaled signed integer
			if(bits >= 32)
				item.SetFloatData(BitConverter.ToSingle(BitConverter.GetBytes(field), 0));
			else
				item.SetFloatData(signed_field * item.GetScaleFactor());
		}

		// An unknown type leaves the stored values untouched, but the title is still rebuilt from
		// whatever slot DataType names.
		item.SetTitle();
	}

	/// <summary>
	/// Writes the item's value into its field of its register; the register's other bits stay.
	/// </summary>
	public void UpdateRegisterFromItem(int index, int type)
	{
		FirmwareItem item;
		FirmwareRegister register;
		UInt32 mask, field;
		int bits;
		string data_type;

		item = GetFieldItem(index, type);
		if(item == null)
			return;

		bits = (int)item.GetBits();
		// A width of 0 gives a mask of 0, so the register is left unchanged.
		mask = GetFieldMask(bits);
		data_type = item.GetDataType();

		if(data_type == "binary" || data_type == "en/dis")
			field = item.GetBinaryData() ? 1u : 0u;
		else if(data_type == "uint16" || data_type == "uint32")
			field = item.GetUIntData();
		else if(data_type == "int16" || data_type == "int32")
			field = (UInt32)item.GetIntData();
		else if(data_type == "option")
			field = item.GetOptionSelection();
		else if(data_type == "float")
		{
			// A 32-bit float is stored as its IEEE bits. A narrower field stores the value divided
			// by ScaleFactor, rounded to nearest with halves going to even, then reinterpreted as
			// unsigned: -1.0 at scale 0.01 gives -100, or 0xFFFFFF9C, which the mask below trims
			// to 0xFF9C for 16 bits.
			if(bits >= 32)
				field = BitConverter.ToUInt32(BitConverter.GetBytes(item.GetFloatData()), 0);
			else
				field = (UInt32)(Int32)Math.Round(item.GetFloatData() / item.GetScaleFactor());
		}
		else
			return;

		// FirmwareRegister is a class, so setting Contents below changes the object held in the
		// array. The register at the item's address must already have been created by a Register
		// element.
		register = Registers[item.GetAddress()];
		// Clears the field's bits, then ORs in the value masked to the field width, so extra high
		// bits cannot reach neighbouring fields. For example, Start 4, Bits 3 and value 5 on
		// 0xFFFF give 0xFF8F, then 0xFFDF.
		register.Contents = (register.Contents & ~(mask << (int)item.GetStart())) | ((field & mask) << (int)item.GetStart());
	}

	/// <summary>
	/// The item that holds a register field: type 0 is a config item, 1 a data item; a group's own
	/// slot holds no field and gives null.
	/// </summary>
	private FirmwareItem GetFieldItem(int index, int type)
	{
		FirmwareItem item;

		if(type == 0)
			item = ConfigItems[index];
		else
			item = DataItems[index];

		// A group stores its own slot as ParentIndex, while a member item stores its group's slot,
		// so equality marks a group. The index must be below the matching count, or the slot is
		// null.
		if(index == (int)item.GetParentIndex())
			return null;
		return item;
	}

	//32 bits is the whole register (1u << 32 would be 1)
	private static UInt32 GetFieldMask(int bits)
	{
		// For example, 5 bits gives 0x1F, and 0 bits gives 0, so that field always reads as 0.
		return (bits >= 32) ? 0xFFFFFFFF : ((1u << bits) - 1);
	}

	/// <summary>
	/// A byte address keeps the index within the 256 slots, but the slot must already hold a
	/// register created from the XML.
	/// </summary>
	public void SetRegisterContents(byte address, UInt32 data)
	{
		Registers[address].Contents = data;
	}

	public void MarkRegisterAsUserModified(byte address, bool modified)
	{
		Registers[address].UserModified = modified;
	}

    public FirmwareRegister GetRegister(int index)
    {
        return Registers[index];
    }



	/*The extract xml function recursively hunts down the document structure, and
	 * extracts relevant information.*/
	private void ExtractXMLRecursive(XmlNode current_node)
	{
		XmlNode child_node;
		int address;
		string address_text, node_name;
		
		string parent_name = null;
		node_name = null;
		string child_name = null;
		
		IEnumerator ienum;
		XmlNode first_child;

		first_child = null;
		ienum = null;
		child_node = null;
		address_text = null;

		// XML comments contribute nothing to the definition.
		if(current_node.Name == "#comment")
		{

		}
		else
		{
			parent_name = current_node.ParentNode.Name;
			node_name = current_node.Name;
			first_child = current_node.FirstChild;

			// An element whose first child is text counts as a leaf. Its text goes to SetData
			// along with the name of the element that contains it, and its other children are not
			// visited.
			if(first_child != null && first_child.Name == "#text")
			{
				SetData(parent_name, node_name, current_node.FirstChild.Value);
			}
			else
			{
				// For each child, the matching object is created at the next slot before recursing
				// into that child. This way the child's leaf text, which SetData applies at count
				// minus one, lands on that object.
				ienum = current_node.GetEnumerator();
				while(ienum.MoveNext())
				{
					child_node = (XmlNode)ienum.Current;
					child_name = child_node.Name;

					if(child_name == "ConfigGroup")
					{
						ConfigItems[ConfigItemCount] = new FirmwareItem();
						// A group is its own parent: ParentIndex equals its slot, which
						// GetFieldItem and SetTitle use to tell groups apart from items.
						ConfigParentIndex = ConfigItemCount;
						
						ConfigItems[ConfigItemCount].SetParentIndex(ConfigParentIndex);
						// Name holds the slot number as decimal text, and SetTitle parses it back.
						ConfigItems[ConfigItemCount].Name = System.Convert.ToString(ConfigItemCount);
						ConfigItemCount++;
						// The count is checked after storing, so a group placed at slot 499 raises
						// the count to 500 and throws.
						if(ConfigItemCount >= 500) throw new System.Exception("Number of configuration groups exceeded the maximum allowed.");
					}
					else if(child_name == "DataGroup")
					{
						DataItems[DataItemCount] = new FirmwareItem();
						DataParentIndex = DataItemCount;
						
						DataItems[DataItemCount].SetParentIndex(DataParentIndex);
						DataItems[DataItemCount].Name = System.Convert.ToString(DataItemCount);
						DataItemCount++;		
						if(DataItemCount >= 500) throw new System.Exception("Number of data groups exceeded the maximum allowed.");
					}
					else if(child_name == "Register")
					{
						// The address attribute is required and is parsed as a plain decimal
						// integer; if the attribute is missing, reading its Value fails on null.
						address_text = child_node.Attributes.GetNamedItem("address").Value;
						address = int.Parse(address_text,System.Globalization.CultureInfo.InvariantCulture);

						if(address < 0 || address >= 256)
							throw new System.Exception("Invalid register address specified in XML file.");

						CurrentRegisterAddress = address;

						// A repeated address replaces the earlier register with a new one whose
						// contents are 0.
						Registers[CurrentRegisterAddress] = new FirmwareRegister();

					}
					else if(child_name == "Command")
					{
						Commands[CommandCount] = new FirmwareCommand();
						CommandCount++;
						if(CommandCount >= 500) throw new System.Exception("Number of commands exceeded the maximum allowed.");
					}
					else if(child_name == "DataItem")
					{
						//check to make sure that we're in the data group section of the file
						if(current_node.Name != "DataGroup")
							throw new System.Exception("Error: <DataItem> tag parent must be <DataGroup>");

						DataItems[DataItemCount] = new FirmwareItem();
						DataItems[DataItemCount].SetParentIndex(DataParentIndex);
						// Alignment decides where SetTitle puts the value: data items show it
						// after the name, config items before it.
						DataItems[DataItemCount].SetValueAlign("right");

						DataItems[DataItemCount].Name = System.Convert.ToString(DataItemCount);
						// Nodes is the TreeNode child collection, so in a tree view each item
						// appears under its group.
						DataItems[DataParentIndex].Nodes.Add(DataItems[DataItemCount]);
						DataItemCount++;
						
					}
					else if(child_name == "ConfigItem")
					{
						//check to make sure that we're in the right place in the config file
						if(current_node.Name != "ConfigGroup")
							throw new System.Exception("Error: <ConfigItem> tag parent must be <ConfigGroup>");

						ConfigItems[ConfigItemCount] = new FirmwareItem();
						ConfigItems[ConfigItemCount].SetParentIndex(ConfigParentIndex);
						ConfigItems[ConfigItemCount].SetValueAlign("left");

						ConfigItems[ConfigItemCount].Name = System.Convert.ToString(ConfigItemCount);
						ConfigItems[ConfigParentIndex].Nodes.Add(ConfigItems[ConfigItemCount]);
						ConfigItemCount++;
					}
					else if(child_name == "Option")
					{
						//check to make sure that we're in the right place in the config file
						if(current_node.Name != "ConfigItem")
							throw new System.Exception("Error: <Option> tag parent must be <ConfigItem>");	

						// The enclosing ConfigItem was created before this recursion and is still
						// the last config slot, so the option is added to it; an item has room for
						// 16 options.
						ConfigItems[ConfigItemCount - 1].AddOption();
					}


					//Recursive!!
					ExtractXMLRecursive(child_node);
				}
			}
		}
	}
 
	/// <summary>
	/// Receives one leaf. For Bits text 3 inside a ConfigItem, parent_name is ConfigItem,
	/// current_name is Bits and value is "3". The target is the last object created of the parent's
	/// kind.
	/// </summary>
	private void SetData(string parent_name, string current_name, string value)
	{
		FirmwareItem currentItem = null;

		FirmwareCommand currentCommand = null;
		FirmwareOption currentOption = null;
	
		//updates the information about this WELROTIA item with names, data
		//places this data into the data, and config arrays as it is parsed
		
		if(parent_name == "DataItem" || parent_name == "DataGroup")
		{
			// A group's own leaves reach the group only while it is still the last data slot, that
			// is, before its first DataItem; leaves after that go to the latest item.
			currentItem = DataItems[DataItemCount - 1];
		}
		else if(parent_name == "ConfigItem" || parent_name == "ConfigGroup")
		{
			currentItem = ConfigItems[ConfigItemCount - 1];
		}
		else if(parent_name == "Register")
		{
			if(current_name == "Name")
			{
				// Register leaves other than Name and Description are ignored.
				Registers[CurrentRegisterAddress].Name = value;
			}
			else if(current_name == "Description")
			{
				Registers[CurrentRegisterAddress].Description = value;
			}
			
			return;
		}
		else if(parent_name == "Option")
		{
			currentItem = ConfigItems[ConfigItemCount - 1];
			// This is the latest option of the latest config item, which is the one being parsed.
			UInt32 index = currentItem.GetOptionCount() - 1;
			currentOption = currentItem.GetFirmwareOption(index);
			
			if(current_name == "Name")
			{
				currentOption.Name = value;
			}
			else if(current_name == "Value")
			{
				try
				{
					// Numbers here and below are parsed as decimal in the invariant culture. Hex
					// text such as 0x10 fails and is reported along with the value.
					currentOption.Value = UInt32.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
				}
				catch (Exception)
				{
					throw new Exception("Value '" + value + "' for option with name '" + currentOption.Name + "' is invalid."); 
				}
			}
			else if(current_name == "Description")
			{
				currentOption.Description = value;
			}
			return;
		}
		else if (parent_name == "Command")
		{
			currentCommand =  Commands[CommandCount-1];

			if(current_name == "Name")
			{
				currentCommand.Name = value;
			}
			else if(current_name == "Description")
			{
				currentCommand.Description = value;
			}
			else if(current_name == "Address")
			{
				try
				{
					currentCommand.Address = UInt32.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
				}
				catch (Exception)
				{
					// currentCommand.Name is set only if the Name leaf came before Address;
					// otherwise the message shows empty quotes.
					throw new Exception("Address '" + value + "' for command with name '" + currentCommand.Name + "' is invalid."); 
				}
			}
			return;
		}
		else
		{
			// Leaf text directly under any other element, including the root, stops the load.
			throw new Exception("Unrecognized text item found in XML file: " + parent_name);
		}

		if(current_name == "Name")
		{
			// Text is what the tree shows. BaseText keeps the bare name so that SetTitle can
			// rebuild Text around a changing value.
			currentItem.Text = value; //Name on the WELROTIA tree in the config dialogue
			currentItem.SetBaseText(value);
		}
		else if(current_name == "Description")
		{
			currentItem.SetDescription(value);
			currentItem.ToolTipText = value;
		}
		else if(current_name == "Address")
		{
			try 
			{
				uint addy = UInt32.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
				currentItem.SetAddress(addy);
			}
			catch (Exception)
			{
				// The message quotes Name, which holds the slot number rather than the Name leaf
				// text.
				throw new Exception("Invalid address '" + value + "' found while parsing item with name '" + currentItem.Name + "'.");
			}
		}
		else if(current_name == "Bits")
		{
			try
			{
				uint bits = UInt32.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
				currentItem.SetBits(bits);
			}
			catch (Exception)
			{
				throw new Exception("Invalid bit count '" + value + "' found while parsing item with name '" + currentItem.Name + "'.");
			}
		}
		else if(current_name == "Start")
		{
			try
			{
				uint start = UInt32.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
				currentItem.SetStart(start);
			}
			catch (Exception)
			{
				throw new Exception("Invalid start bit '" + value + "' found while parsing item with name '" + currentItem.Name + "'.");
			}
		}
		else if(current_name == "DataType")
		{
			// DataType is stored as given; the register conversions and GetStringData act only on
			// the type names they list.
			currentItem.SetDataType(value);
		}
		else if(current_name == "Min")
		{
			try
			{
				float min = float.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
				currentItem.SetMin(min);
			}
			catch(Exception)
			{
				throw new Exception("Invalid min value '" + value + "' found while parsing item with name '" + currentItem.Name + "'.");
			}
		}
		else if(current_name == "Max")
		{
			try
			{
				float max = float.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
				currentItem.SetMax(max);
			}
			catch(Exception)
			{
				throw new Exception("Invalid max value '" + value + "' found while parsing item with name '" + currentItem.Name + "'.");
			}
		}
		else if(current_name == "ScaleFactor")
		{
			try
			{
				float scale_factor = float.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
				currentItem.SetScaleFactor(scale_factor);
			}
			catch(Exception)
			{
				throw new Exception("Invalid scale factor '" + value + "' found while parsing item with name '" + currentItem.Name + "'.");
			}
		}
		else
		{
			 // Only the tags listed above are accepted for items and groups; any other tag stops
			 // the load.
			 throw new Exception("Error: Unknown tag type detected in XML file.");
		}
	}
};
