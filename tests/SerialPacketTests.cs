/*
 * Checks SerialPacket's one-byte descriptor flags and batch length, the data and packet lengths
 * derived from them, and the checksum.
 */
using System;
using Xunit;

public class SerialPacketTests
{
	[Fact]
	public void DescriptorFieldsStayApartAndSetTheLengths()
	{
		SerialPacket packet = new SerialPacket();
		// An empty packet is 7 bytes with no data.
		Assert.Equal(7, packet.PacketLength);
		packet.HasData = true;
		Assert.Equal(4, packet.DataLength);
		packet.IsBatch = true;
		// Only four bits are kept: 19 is stored as 3.
		packet.BatchLength = 19;
		packet.CommandFailed = 1;
		// A 4-byte block times batch length 3 gives 12 data bytes and a 7+12=19 byte packet.
		Assert.Equal(0xCD, packet.PacketDescriptor);
		Assert.Equal(12, packet.DataLength);
		Assert.Equal(19, packet.PacketLength);

		packet.IsBatch = false;
		packet.CommandFailed = 0;
		Assert.True(packet.HasData);
		Assert.Equal(3, packet.BatchLength);
		// With IsBatch cleared, the stored batch length stays but DataLength falls back to one
		// 4-byte block.
		Assert.Equal(4, packet.DataLength);
		packet.HasData = false;
		Assert.Equal(0x0C, packet.PacketDescriptor);
		Assert.Equal(0, packet.DataLength);
	}

	[Fact]
	public void ChecksumSumsHeaderDescriptorAddressAndDataLengthBytes()
	{
		SerialPacket packet = new SerialPacket();
		packet.HasData = true;
		packet.Address = 0x20;
		for (int i = 0; i < 8; i++)
			packet.SetDataByte(i, 0xF0);

		packet.ComputeChecksum();

		// Only DataLength bytes are summed: four of the eight 0xF0 bytes, giving 1457 with the
		// other fields.
		Assert.Equal((UInt16)(0x73 + 0x6E + 0x70 + 0x80 + 0x20 + 4 * 0xF0), packet.Checksum);
	}
}
