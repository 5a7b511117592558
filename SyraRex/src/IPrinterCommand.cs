namespace SyraRex
{
    /// <summary>
    /// A command sent to a fiscal printer; PrinterCommand is the implementation.
    /// </summary>
    public interface IPrinterCommand
    {
    }
}
