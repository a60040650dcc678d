/*
 * Reads an Intel HEX firmware file into memory records and writes them to an STM32 through its
 * serial bootloader protocol. LoadFirmware parses each line into a HexEntry, merges data records
 * whose addresses follow on directly, and totals the data bytes. ProgramDevice needs OpenPort and
 * LoadFirmware to have run first: it connects, erases all flash, then writes each data record and
 * reads it back to compare. Every bootloader command sends an opcode with its bitwise complement
 * and waits for a 0x79 reply; results are integer codes with 1 meaning success, and progress and
 * status text go out through two events.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using WELROTIA_Interface.SerialSite;


/// <summary>
/// One parsed HEX record; RecordLength, not data.Length, tells how many bytes of data are
/// meaningful.
/// </summary>
class HexEntry
{
    public byte[] data;
    private byte _RecordLength;

    public byte RecordLength
    {
      get { return _RecordLength;  }
      set { _RecordLength = value; }
    }
 
    private UInt32 _Address;

    public UInt32 Address
    {
      get { return _Address;  }
      set { _Address = value; }
    }
    private byte _RecordType;

    public byte RecordType
    {
      get { return _RecordType;  }
      set { _RecordType = value; }
    }
    private byte _Checksum;

    public byte Checksum
    {
      get { return _Checksum;  }
      set { _Checksum = value; }
    }
 
 public HexEntry()
 {
    // A 255-byte buffer leaves room for merged records, since the merge rule keeps a combined
    // length below 255.
    data = new byte[255];
 }


}


/// <summary>
/// Derives from SerialPort, so the bootloader exchanges call Read and Write on this object
/// directly.
/// </summary>
class STM32Programmer : SerialPort
{
    byte[] RXBuffer;
    int RXBufPtr;

    /// <summary>
    /// Fixed table of 10000 slots, of which HexEntryCount are filled; a file needing more slots
    /// throws inside LoadFirmware and is reported as 10.
    /// </summary>
    HexEntry[] HexEntries;
    int HexEntryCount;

    /// <summary>
    /// Total data-record bytes from the last load; it is the denominator for percent progress and
    /// the source of FirmwareSizeKB.
    /// </summary>
    int FirmwareSize;

    int SerialState;

    StreamReader hexFile;

    public STM32Programmer()
        : base ()
    {
        RXBuffer = new byte[1000];
        RXBufPtr = 0;
        HexEntries = new HexEntry[10000];
        HexEntryCount = 0;
        FirmwareSize = 0;
    }

    /// <summary>
    /// Returns 1 once the port is open, or 3 if Open throws.
    /// </summary>
    public int OpenPort(string port_name, int baud_rate)
    {
        BaudRate = baud_rate;
        Parity = Parity.Even;
        PortName = port_name;
        StopBits = StopBits.One;
        // A 2000 ms read timeout makes a silent device end in an exception, which ReadBytes turns
        // into 0, instead of blocking forever.
        ReadTimeout = 2000;
        try
        {
            Open();
        }
        catch (Exception)
        {
            return 3;
        }
        return 1;
    }

    /// <summary>
    /// Returns 10 if the file cannot be opened or any line fails to parse, 1 otherwise; counts are
    /// reset so a reload replaces earlier records.
    /// </summary>
    public int LoadFirmware(string hexFilePath)
    {
        HexEntry entry = null, last_entry = null;
        string fileLine = null;
        FirmwareSize = 0;
        HexEntryCount = 0;
        try{
            hexFile = new StreamReader(hexFilePath);
        }catch(Exception){
            return 10;
        }

        fileLine = hexFile.ReadLine();
        UInt32 extended_address = 0;
        // A line too short for its record or with a non-hex digit makes the file unreadable.
        try
        {
            while (fileLine != null)
            {
                entry = new HexEntry();
                // Fields sit at fixed character offsets after the leading colon, two hex digits
                // per byte, with the checksum right after the data. For example ":10010000..."
                // gives length 0x10 = 16, address 0x0100, type 00, data in characters 9 to 40 and
                // checksum at 41.
                entry.RecordLength = Convert.ToByte(fileLine.Substring(1, 2), 16);
                entry.Address = Convert.ToUInt16(fileLine.Substring(3, 4), 16);
                entry.RecordType = Convert.ToByte(fileLine.Substring(7, 2), 16);
                byte i;
                for (i = 0; i < entry.RecordLength; i++)
                {
                    entry.data[i] = Convert.ToByte(fileLine.Substring(i * 2 + 9, 2), 16);
                }
                entry.Checksum = Convert.ToByte(fileLine.Substring(entry.RecordLength * 2 + 9, 2), 16);
                // The upper 16 address bits come from the most recent type 04 record.
                entry.Address |= extended_address;
        
                if (HexEntryCount > 0)
                {
                    last_entry = HexEntries[HexEntryCount - 1];
                    // Merges when both records are data, the new one starts where the previous one
                    // ends, and the combined length stays under 255. For example, 16 bytes at
                    // 0x08000000 followed by 16 at 0x08000010 become one 32-byte entry, and
                    // HexEntryCount does not grow.
                    if (last_entry.RecordType == 0x00 && entry.RecordType == 0x00 && (last_entry.Address + last_entry.RecordLength == entry.Address) && ((last_entry.RecordLength + entry.RecordLength) < 0xFF))
                    {
                        for (int j = 0; j < entry.RecordLength; j++)
                            last_entry.data[last_entry.RecordLength + j] = entry.data[j];

                        last_entry.RecordLength = (byte)(last_entry.RecordLength + entry.RecordLength);
                    }
                    else
                    {
                        HexEntries[HexEntryCount] = entry;
                        HexEntryCount++;
                    }
                }
                else
                {
                    HexEntries[HexEntryCount] = entry;
                    HexEntryCount++;
                }
                // Data bytes 0 and 1 become address bits 31-24 and 23-16, so 08 00 gives
                // 0x08000000 for the records that follow.
                if (entry.RecordType == 0x04)
                {
                    extended_address = (UInt32)entry.data[0] << 24 | (UInt32)entry.data[1] << 16;
                }
                // Counts every data byte, merged or not.
                if (entry.RecordType == 0)
                    FirmwareSize += entry.RecordLength;
                fileLine = hexFile.ReadLine();
            }
        }
        catch (Exception)
        {
            hexFile.Close();
            return 10;
        }
        hexFile.Close();
        raise_OnStatusChange("Firmware Loaded - Ready to Program.");
        return 1;
    }

    /// <summary>
    /// Stops at the first step that does not return 1 and passes its code on; 7 means the read-back
    /// bytes differ from the file. Records that are not data are skipped.
    /// </summary>
    public int ProgramDevice() 
    {
        int i, status;
        double percent_complete, last_percent = 0;
        int written=0;
        byte[] data_in = null;
        raise_OnProgressUpdate(0);
        raise_OnStatusChange("Connecting to bootloader");
        status = Connect();
        if (status != 1)
        {
            raise_OnStatusChange("Failed to connect to bootloader");
            return status;
        }
        raise_OnStatusChange("Erasing FLASH data");
        status = GlobalErase();
        if (status != 1)
        {
            raise_OnStatusChange("Failed to clear FLASH data");
            return Cleanup(status);  
        }
        raise_OnStatusChange("Writing program to FLASH and verifying");
        written = 0;
        percent_complete = 0;
        last_percent = 0;
        data_in = new byte[255];
        for (i = 0; i < HexEntryCount; i++)
        {
            if (HexEntries[i].RecordType == 0x00)
            {
                status = WriteMemory(HexEntries[i].Address, HexEntries[i].RecordLength, HexEntries[i].data);
                if (status != 1)
                    return Cleanup(status);
                // Reads the same address and length back into data_in so the written bytes can be
                // compared.
                status = ReadMemory(HexEntries[i].Address, HexEntries[i].RecordLength, data_in);
                if (status != 1)
                    return Cleanup(status);
                for (int j = 0; j < HexEntries[i].RecordLength; j++)
                {
                    if (HexEntries[i].data[j] != data_in[j])
                        return Cleanup(7);
                }
                written += HexEntries[i].RecordLength;
                // Reports only once progress has risen by at least one point. For example, with
                // FirmwareSize 4096 each 32-byte entry adds about 0.78%, so an update fires on
                // about every second entry.
                percent_complete = ((double)written / FirmwareSize) * 100;
                if ((percent_complete - last_percent) >= 1)
                {
                    last_percent = percent_complete;
                    raise_OnProgressUpdate((int)(Math.Round(percent_complete)));
                }
            }
        }
        raise_OnProgressUpdate(100);
        raise_OnStatusChange("Programming and Verification Complete");
        return Cleanup(1);  
    }

    public event FirmwareProgressEventHandler OnProgressUpdate;
    /// <summary>
    /// Copies the delegate to a local before the null check, so a handler removed between the check
    /// and the call cannot leave a null delegate to invoke.
    /// </summary>
    protected void raise_OnProgressUpdate(int value)
    {
        FirmwareProgressEventHandler ProgressEvent = null;
        ProgressEvent = OnProgressUpdate;
        if (ProgressEvent != null)
        {
            ProgressEvent(value);
        }
    }

    public event FirmwareStatusEventHandler OnStatusChange;
    protected void raise_OnStatusChange(string value)
    {
        FirmwareStatusEventHandler StatusEvent = null;
        StatusEvent = OnStatusChange;
        if (StatusEvent != null)
        {
            StatusEvent(value);
        }
    }

    public double FirmwareSizeKB
    {
        get
        {
            // For example, 3072 bytes gives 3.0.
            return FirmwareSize / 1024.0;
        }
    }

    /// <summary>
    /// Returns count on success or 0 if Write throws; callers compare the result with the length
    /// they sent.
    /// </summary>
    private int TransmitBytes(byte[] data_array, int count)
    {
        try 
	    {
            Write(data_array, 0, count);
		}
	    catch (Exception)
	    {
            return 0;
	    }
        return count; 
    }
   

    /// <summary>
    /// Loops because Read may return fewer bytes than asked. An exception returns 0 even when some
    /// bytes had arrived, so callers treat any short result as failure.
    /// </summary>
    private int ReadBytes(byte[] data_array, int count)
    {
        int i = 0;
        int bytes_read;
        try 
	    {
            while (i < count)
            {
                bytes_read = Read(data_array, i, count - i);
                i += bytes_read;
            }
	    }
	    catch (Exception)
	    {
            return 0;
	    }
        return i; 
    }

    /// <summary>
    /// Sends the 0x7F sync byte and expects 0x79; returns 2 if the send fails and 9 if there is no
    /// reply or a different byte comes back.
    /// </summary>
    private int Connect()
    {
        byte[] txdata = null;
        int status = 0;
        txdata = new byte[1];
        txdata[0] = 0x7f;
        status = TransmitBytes(txdata, 1);
        if (status != 1)
            return 2;
        status = ReadBytes(txdata, 1);
        if (status != 1)
            return 9;
        if (txdata[0] != 0x79)
            return 9;
        return 1;
    }

    private int EraseMemory(int page_count, byte[] pages)
    {
        return 0;
    }

    /// <summary>
    /// Sends the erase command, then 0xFF 0x00, which asks the bootloader to erase all pages. It
    /// returns 2 if a send fails, 6 if no reply arrives and 11 if a reply is not 0x79.
    /// </summary>
    private int GlobalErase()
    {
        byte[] txdata = null;
        int status = 0;
        txdata = new byte[2];
        txdata[0] = 0x43;
        txdata[1] = 0xBC;
        status = TransmitBytes(txdata, 2);
        if (status != 2)
            return 2;
        status = ReadBytes(txdata, 1);
        if (status != 1)
            return 6;
        if (txdata[0] != 0x79)
            return 11;
        txdata[0] = 0xFF;
        txdata[1] = 0x00;
        status = TransmitBytes(txdata, 2);
        if (status != 2)
            return 2;
        status = ReadBytes(txdata, 1);
        if (status != 1)
            return 6;
        if (txdata[0] != 0x79)
            return 11;
        return 1;
    }

    /// <summary>
    /// Runs three acknowledged phases (command, address, length) and then reads bytes_to_read data
    /// bytes into data. It uses the same failure codes as GlobalErase.
    /// </summary>
    private int ReadMemory(UInt32 address, byte bytes_to_read, byte[] data)
    {
        byte[] txdata = null;
        int status = 0;
        txdata = new byte[10];
        txdata[0] = 0x11;
        txdata[1] = 0xEE;
        status = TransmitBytes(txdata, 2);
        if (status != 2)
            return 2;
        status = ReadBytes(txdata, 1);
        if (status != 1)
            return 6;
        if (txdata[0] != 0x79)
            return 11;
        // The address goes out big-endian, followed by the XOR of its four bytes; 0x08000100 sends
        // 08 00 01 00 and then 09.
        txdata[0] = (byte)((address & 0xFF000000) >> 24);
        txdata[1] = (byte)((address & 0x00FF0000) >> 16);
        txdata[2] = (byte)((address & 0x0000FF00) >> 8);
        txdata[3] = (byte)(address & 0x000000FF);
        txdata[4] = (byte)(txdata[0] ^ txdata[1] ^ txdata[2] ^ txdata[3]);
        status = TransmitBytes(txdata, 5);
        if (status != 5)
            return 2;
        status = ReadBytes(txdata, 1);
        if (status != 1)
            return 6;
        if (txdata[0] != 0x79)
            return 11;
        // The length is sent as N-1 followed by its complement, so 16 bytes sends 0x0F and 0xF0.
        txdata[0] = (byte)(bytes_to_read - 1);
        txdata[1] = (byte)~txdata[0];
        status = TransmitBytes(txdata, 2);
        if (status != 2)
            return 2;
        status = ReadBytes(txdata, 1);
        if (status != 1)
            return 6;
        if (txdata[0] != 0x79)
            return 11;
        status = ReadBytes(data, bytes_to_read);
        if (status != bytes_to_read)
            return 6;
        return 1;
    }

    /// <summary>
    /// Uses the same command and address phases as ReadMemory, then sends N-1, the data and a
    /// checksum as one frame.
    /// </summary>
    private int WriteMemory(UInt32 address, byte bytes_to_write, byte[] data)
    {
        byte[] txdata = null;
        int status = 0;
        txdata = new byte[300];
        txdata[0] = 0x31;
        txdata[1] = 0xCE;
        status = TransmitBytes(txdata, 2);
        if (status != 2)
            return 2;
        status = ReadBytes(txdata, 1);
        if (status != 1)
            return 6;
        if (txdata[0] != 0x79)
            return 11;
        txdata[0] = (byte)((address & 0xFF000000) >> 24);
        txdata[1] = (byte)((address & 0x00FF0000) >> 16);
        txdata[2] = (byte)((address & 0x0000FF00) >> 8);
        txdata[3] = (byte)(address & 0x000000FF);
        txdata[4] = (byte)(txdata[0] ^ txdata[1] ^ txdata[2] ^ txdata[3]);
        status = TransmitBytes(txdata, 5);
        if (status != 5)
            return 2;
        status = ReadBytes(txdata, 1);
        if (status != 1)
            return 6;
        if (txdata[0] != 0x79)
            return 11;
        txdata[0] = (byte)(bytes_to_write - 1);
        byte i;
        // The checksum starts from the N-1 byte and XORs in every data byte. The frame is
        // bytes_to_write + 2 long, at most 257 bytes, which fits the 300-byte buffer.
        byte checksum = txdata[0];
        for (i = 0; i < bytes_to_write; i++)
        {
            txdata[i + 1] = data[i];
            checksum = (byte)(checksum ^ data[i]);
        }
        txdata[bytes_to_write + 1] = checksum;
        status = TransmitBytes(txdata, bytes_to_write + 2);
        if (status != bytes_to_write + 2)
            return 2;
        status = ReadBytes(txdata, 1);
        if (status != 1)
            return 6;
        if (txdata[0] != 0x79)
            return 11;
        return 1;
    }

    private int Get(byte[] data)
    {
        return 0;
    }

    private int GetID(byte[] data)
    {
        return 0;
    }
    
    /// <summary>
    /// Returns its argument unchanged; every ProgramDevice exit after a successful connect passes
    /// through here.
    /// </summary>
    private int Cleanup(int returnval)
    {
        return returnval;
    }
}
