/*
 * Declares the callback signatures that report firmware progress and status text, packet error
 * text, and each received SerialPacket.
 */
namespace WELROTIA_Interface.SerialSite
{
  using System.Windows.Forms;

  internal delegate void FirmwareProgressEventHandler(int progress);
  internal delegate void FirmwareStatusEventHandler(string status_text);
  internal delegate void SerialPacketErrorEventHandler(string error);
  internal delegate void SerialPacketReceivedEventHandler(SerialPacket packet);
}
