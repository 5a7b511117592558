/*
 * Plain data record pairing a status byte code with text and a byte index.
 */
namespace SyraRex
{
    public class ProtocolStatusInfo
    {
        public byte Code { get; set; }

        public string Text { get; set; }

        public int ByteIndex { get; set; }
    }
}
