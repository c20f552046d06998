/*
 * Event delivery modes, each a distinct single-bit value: 1, 2 or 4.
 */
namespace Keysight.ObtPhysics.NG.Core.IO
{
    public enum EventMechanism : short
    {
        QUEUE = 1,
        HNDLR = 2,
        SUSPEND_HNDLR = 4
    }
}
