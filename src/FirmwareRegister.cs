/*
 * Holds one 32-bit register: raw contents that item fields are packed into and read from, a name
 * and description from the definition file, and two change flags.
 */
using System;

public class FirmwareRegister
{
	UInt32 _contents;
	string _name;
	string _description;
    bool _user_modified;
	bool _sensor_modified;

	/// <summary>
	/// Contents start at 0 and both flags at false, SensorModified through its field default.
	/// </summary>
	public FirmwareRegister() 
	{
		_contents = 0;
		_user_modified = false;
	}

	public UInt32 Contents
	{
		get{return _contents;}
		set{_contents = value;}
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

	public bool UserModified
	{
		get{ return _user_modified; }
		set{ _user_modified = value; }
	}
	
	public bool SensorModified
	{
		get{ return _sensor_modified; }
		set{ _sensor_modified = value; }
	}
};
