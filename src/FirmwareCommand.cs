/*
 * Holds one command from the definition file: a display name, a description and the numeric
 * address that FirmwareDefinition looks it up by.
 */
using System;

public class FirmwareCommand
{
	string _name;
	string _description;
	UInt32 _address;

	public FirmwareCommand()
	{
	}

	public String Name
    {
        get{return _name;}
        set{_name = value;}
    }
	
	public String Description
	{
		get{ return _description; }
		set{ _description = value; }
	}

    public UInt32 Address
    {
        get{ return _address; }
		set{ _address = value; }
    }
};
