/*
 * A mutable struct that bundles an id, an offset with an increment flag, and untyped session and
 * lock-group objects.
 */
using Keysight.ObtPhysics.NG.Core.IO;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    public struct MultiDeviceParserInfo
    {
        public int id;
        public bool offsetIncrement;
        public uint offset;
        public object ioSession;
        public object latchLockGroup;
    }
}
