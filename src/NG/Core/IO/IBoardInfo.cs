/*
 * Exposes a board's current and pending serial numbers, a serial number size, and Clear.
 */
namespace Keysight.ObtPhysics.NG.Core.IO
{
    public interface IBoardInfo
    {
        void Clear();

        string SerialNumber { get; set; }

        int SerialNumberSize { get; }

        string PendingSerialNumber { get; set; }

    }
}
