namespace NVXTool
{
    /// <summary>
    /// A director unit found by discovery.
    /// </summary>
    public class NvxDirector : DiscoveredDevice, IErrorLog
    {
        public ErrorLogger ErrorLog { get; } = new ErrorLogger();

        public NvxDirector(DiscoveredDevice Device) : base(Device)
        {
        }
    }
}
