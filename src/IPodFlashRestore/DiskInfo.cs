/*
 * Plain data holder for one disk: its number, friendly name, serial number and size.
 */
namespace IPodFlashRestore
{
    internal sealed class DiskInfo
    {
        public int Number { get; set; }
        public string FriendlyName { get; set; }
        public string SerialNumber { get; set; }
        public long Size { get; set; }
    }
}
