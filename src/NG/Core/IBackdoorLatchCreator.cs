/*
 * Declares a factory for named latches that bypass hardware addresses: they are reached through
 * caller-supplied delegates, stored bool or integer data, or a named property of an object.
 */
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.Core.IO.LatchAddress;

namespace Keysight.ObtPhysics.NG.Core
{
    public interface IBackDoorLatchCreator
    {
        /// <summary>
        /// The optional param defaults to 0 and access to read-write.
        /// </summary>
        Latch CreateBackDoorLatch(string name, BackDoorRead read, BackDoorWrite write, int param = 0, AccessType accessType = AccessType.RW);

        DataLatchBool CreateBackDoorDataLatchBool(string name, bool initialValue = false);

        DataLatchInt32 CreateBackDoorDataLatchInt32(string name, int initialValue = 0);

        DataLatchInt64 CreateBackDoorDataLatchInt64(string name, long initialValue = 0);

        /// <summary>
        /// The property is named by string on object o.
        /// </summary>
        Latch CreateBackDoorPropertyLatch(string name, string propertyName, object o, AccessType accessType = AccessType.RW);

    }

}
