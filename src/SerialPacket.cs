/*
 * Models one serial packet: an address, a descriptor byte whose bits hold the flags and batch
 * length, a 64-byte data buffer and a 16-bit checksum. The flag properties read and write their
 * own bits of the descriptor. DataLength and PacketLength are derived from those bits, and
 * ComputeChecksum sums the header, descriptor, address and data bytes.
 */
using System;

class SerialPacket
{
	private byte _Address;
	private byte _PacketDescriptor;
	private ushort _Checksum;

	byte[] Data; 

	public SerialPacket()
	{
		HasData = false;
		IsBatch = false;
		Address = 0;
		BatchLength = 0;
		Checksum = 0;
		CommandFailed = 0;
		Data = new byte[64];
	}

	public byte Address
	{
		set { _Address = value; }
		get { return _Address; }
	}

	public byte PacketDescriptor
	{
		set { _PacketDescriptor = value; }
		get { return _PacketDescriptor; }
	}

	public UInt16 Checksum
	{
		set { _Checksum = value; }
		get { return _Checksum; }
	}

	public bool IsBatch
	{
		 set
		 {
			 // Setting the bit and then XOR-ing it clears the bit whatever its earlier state. Bit
			 // 6 marks a batch, and HasData uses bit 7 the same way.
			 if(value)
				 _PacketDescriptor |= 0x40;
			 else
			 {
				 _PacketDescriptor |= 0x40;
				 _PacketDescriptor ^= 0x40;
			 }
		 }
		 get 
		 { 
			 if((_PacketDescriptor & 0x40) != 0) 
				 return true; 
			 return false;
		 }
	}

	 public bool HasData
	 {
		 set
		 {
			 if(value)
				 _PacketDescriptor |= 0x80;
			 else
			 {
				 _PacketDescriptor |= 0x80;
				 _PacketDescriptor ^= 0x80;
			 }
		 }
		 get 
		 { 
			 if((_PacketDescriptor & 0x80) != 0) 
				 return true; 
			 return false;
		 }
	 }

	 public byte BatchLength
	 {
		 set
		 {
			 // Only four bits fit, in bits 2 to 5: a length of 3 becomes 0x0C, and 17 keeps only
			 // its low bits, giving 1.
			 value &= 0x0F;
			 _PacketDescriptor |= 0x3C;
			 _PacketDescriptor ^= 0x3C;
			 _PacketDescriptor |= (byte)(value << 2);
		 }
		 get
		 {
			 return (byte)((_PacketDescriptor>>2)&0x0F);
		 }
	 }

	 public byte CommandFailed
	 {
		 set
		 {
			 // Only the low bit of value is kept, in descriptor bit 0; the other bits are left as
			 // they were.
			 byte temp;
			 temp = (byte)(value & 0x01);
			 _PacketDescriptor |= 0x01;
			 _PacketDescriptor ^= 0x01; 
			 _PacketDescriptor = (byte)(_PacketDescriptor | temp);
		 }
		 get 
		 {
			 return (byte)(_PacketDescriptor & 0x01);
		 }
	 }

	public byte DataLength
	{
		get
		{
			// Each register of data takes 4 bytes: a batch of 3 gives 12, a single register gives
			// 4, and no data gives 0.
			if(HasData && IsBatch)
				return (byte)(BatchLength * 4);
			else if (HasData && !IsBatch)
				return 4;
			return 0;
		}
	}

	public byte PacketLength
	{
		get
		{
			// For example, the 12 data bytes of a batch of 3 make a 19-byte packet.
			return (byte)(DataLength + 7);
		}
	}

	
	 public void SetDataByte(int index, byte value)
	 {
		 Data[index] = value;
	 }

	 public byte GetDataByte(int index)
	 {
		 return Data[index];
	 }

	 public void ComputeChecksum()
	 {
		 int i;
		 UInt16 sum = 0;

		 //header = snp
		 sum += 0x73;
		 sum += 0x6E;
		 sum += 0x70;

		 sum += _PacketDescriptor;
		 sum += _Address;

		 // There are at most 60 data bytes, so the sum peaks at 337 + 255 + 255 + 60 × 255 =
		 // 16,147 and never wraps the 16-bit total.
		 for(i = 0;i < DataLength;i++)
			 sum += Data[i];

		 _Checksum = sum;
	 }
}
