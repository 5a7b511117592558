using System.Collections.Generic;

namespace SyraRex.Protocols.Datecs
{
    /// <summary>
    /// Error texts of a fiscal device by error code; index 0 of each entry is the code's name,
    /// index 1 its message.
    /// </summary>
    public class Errors_FiscalDevice
    {
        public Dictionary<string, string[]> Errors { get; } = new Dictionary<string, string[]>();
    }
}
