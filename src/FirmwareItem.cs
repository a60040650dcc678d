/*
 * Defines a selectable option and a tree node that carries one register field. Each FirmwareItem
 * records where its field sits (register address, start bit, width), how it is read (DataType,
 * scale factor, limits) and its current value, held in the typed slot that DataType selects.
 * FirmwareDefinition creates these items while parsing, fills their values from registers and
 * calls SetTitle to show each value in the node text. A group node is marked by a ParentIndex
 * equal to the slot number held in Name.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public class FirmwareOption
{
	private string _Name;
	private string _Description;
    private UInt32  _Value;

    public FirmwareOption() 
	{
		_Name = "";
		_Description = "";
		_Value = 0;
	}

	public string Name
    {
        get{return _Name;} 
        set{_Name = value;}
    }
	
	public string Description
	{
		get{ return _Description; }
		set{ _Description = value; }
	}

    public UInt32 Value
    {
        get{ return _Value; }
		set{ _Value = value; }
    }
};

//Item Class, an object of this class is contained in each node in the heirarchy
//of the left hand panel in the Config program
public class FirmwareItem : TreeNode
{
    /// <summary>
    /// Fixed room for 16 options; AddOption fills them in order, and OptionCount tracks how many
    /// are in use.
    /// </summary>
    private FirmwareOption[] Options;
	private String BaseText;
	private String Description;
	private UInt32 Address;
	private UInt32 Bits;
	private UInt32 Start;
	private String DataType;
	private float Min;
	private float Max;
	private float ScaleFactor;

	//float data: e.g. delta angle, scale factor
	private float FloatData;

	//binary data: e.g. inertial magnetic enable, has gps
	private bool BinaryData;

	//integer data: e.g. serial number
	private UInt32 UIntData;
	private Int32 IntData;

	//string data for output in Config dialgue
	private String StringData;

	//index into the parent group's array
	private UInt32 ParentIndex;

	private UInt32 OptionCount;
	private String ValueAlign;

	/// <summary>
	/// For option items this is the raw field value as read from the register, not a position in
	/// Options.
	/// </summary>
	private UInt32 OptionSelection;

	public FirmwareItem() 
	{
		FloatData = 0;
		BinaryData = false;
		UIntData = 0;
		IntData = 0;
		StringData = "";
		ValueAlign = "";
		OptionCount = 0;
		Options = new FirmwareOption[16];
	}
	
	//set functions
	public String GetDescription() { return Description; }
	public void SetDescription(String Description) { this.Description = Description; }
	
	public UInt32 GetAddress() { return Address; }
	public void SetAddress(UInt32 Address) { this.Address = Address; }
	
	public UInt32 GetBits() { return Bits; }
	public void SetBits(UInt32 Bits) { this.Bits = Bits; }
	
	public UInt32 GetStart() { return Start; }
	public void SetStart(UInt32 Start) { this.Start = Start; }
	
	public String GetDataType() { return DataType; }
	public void SetDataType(String DataType) { this.DataType = DataType; }
	
	public String GetBaseText() { return BaseText; }
	public void SetBaseText(String BaseText) { this.BaseText = BaseText; }

	public String GetValueAlign() { return ValueAlign; }
	public void SetValueAlign(String ValueAlign) { this.ValueAlign = ValueAlign; }

	public float GetMin() { return Min; }
	public void SetMin(float Min) { this.Min = Min; }

	public float GetMax() { return Max; }
	public void SetMax(float Max) { this.Max = Max; }

	public float GetScaleFactor() { return ScaleFactor; }
	public void SetScaleFactor(float ScaleFactor) { this.ScaleFactor = ScaleFactor; }

	public UInt32 GetParentIndex() { return ParentIndex; }
	public void SetParentIndex(UInt32 ParentIndex) { this.ParentIndex = ParentIndex; }

	public bool GetBinaryData() { return BinaryData; }
	public void SetBinaryData(bool BinaryData) { this.BinaryData = BinaryData; }

	public float GetFloatData() { return FloatData; }
	public void SetFloatData(float FloatData) { this.FloatData = FloatData; }

	public Int32 GetIntData() { return IntData; }
	public void SetIntData(Int32 IntData) { this.IntData = IntData; }

	public UInt32 GetUIntData() { return UIntData; }
	public void SetUIntData(UInt32 UIntData) { this.UIntData = UIntData; }
	
	public UInt32 GetOptionCount() { return OptionCount; }
	public void SetOptionCount(UInt32 OptionCount) { this.OptionCount = OptionCount; }

	public UInt32 GetOptionSelection() { return OptionSelection; }
	public void SetOptionSelection(UInt32 OptionSelection) { this.OptionSelection = OptionSelection; }

	public FirmwareOption GetFirmwareOption(UInt32 index)
	{
		return Options[index];
	}

	public void AddOption()
	{
		Options[OptionCount] = new FirmwareOption();
        OptionCount++;
	}

	/*Function called to make an indentical copy of the object*/
	public FirmwareItem Duplicate()
	{
		FirmwareItem copy = null;

		copy = new FirmwareItem();
		copy.Checked = this.Checked;
		copy.Name = this.Name;
		copy.Text = this.Text;
		copy.ToolTipText = this.ToolTipText;

		copy.BaseText = this.BaseText;
		copy.Description = this.Description;
		copy.Address = this.Address;
		copy.Bits = this.Bits;
		copy.Start = this.Start;
		copy.DataType = this.DataType;
		copy.ValueAlign = this.ValueAlign;
		copy.Min = this.Min;
		copy.Max = this.Max;
		copy.ScaleFactor = this.ScaleFactor;
	
        copy.FloatData = this.FloatData;
        copy.BinaryData = this.BinaryData;
        copy.UIntData = this.UIntData;
        copy.IntData = this.IntData;
        copy.StringData = this.StringData;
		copy.ParentIndex = this.ParentIndex;

		this.Options.CopyTo(copy.Options,0);
		copy.OptionCount = this.OptionCount;
		copy.OptionSelection = this.OptionSelection;
	
		return copy;
	}

	public void SetTitle()
	{
		string title = null;

		//we want to leave the parent groups empty
		if(int.Parse(Name) == (int)ParentIndex)
		{
			title = GetBaseText();
		}
		else
		{
			// For example, base text Baud with value 5 reads "(5) Baud" when left aligned and
			// "Baud (5)" otherwise.
			if(ValueAlign == "left")
				title = "(" + GetStringData() + ") " + GetBaseText();
			else
				title = GetBaseText() + " (" + GetStringData() + ")";

			if(Text != title)
				Text = title;
		}
	}

	/// <summary>
	/// Float values use the current culture's number format, binary types show 1 or 0, and options
	/// show the raw selection number. An unknown type gives an empty string, so the title shows
	/// empty parentheses.
	/// </summary>
	public String GetStringData()
	{
		String data;
	
		if(DataType == "float")
		{
			data = FloatData.ToString();
		}
		else if(DataType == "binary" || DataType == "en/dis")
		{
			if(BinaryData)
				data = "1";
			else
				data = "0";
		}
		else if(DataType == "int16" || DataType == "int32")
		{
			data = IntData.ToString();
		}
		else if(DataType == "uint16" || DataType == "uint32")
		{
			data = UIntData.ToString();
		}
		else if(DataType == "option")
		{
			data = OptionSelection.ToString();
		}
		else
		{
			data = "";
		}
		
		return data;
	}
};
