namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    // This type of addressing is used for LatchDoc drivers. In contrast to SV or flat memory maps which allow
    // read/write access to an address - these properties allow get/set access to a property within the driver
    // class

    public class BackDoorLatchAddress : Address
    {
        public BackDoorLatchAddress(BackDoorRead read, BackDoorWrite write, int param = 0)
        {
            // Size is fixed at 8 bytes because every read and write goes through the delegates as
            // one 64-bit value.
            this.Size = 8;
            BackDoorWrite = write;
            BackDoorRead = read;
            // Param is passed to both delegates on every access, so one delegate pair can serve
            // several addresses.
            Param = param;
        }
        public int Param { get; set; }
        public BackDoorWrite BackDoorWrite { get; private set; }
        public BackDoorRead BackDoorRead { get; private set; }

        public override AccessType DefaultAccess
        {
            get { return AccessType.RW; }
        }

        protected override void vread(out byte rtrn)
        {
            // Narrow reads truncate the 64-bit delegate result to the requested width, for example
            // 0x1FF read as a byte gives 0xFF.
            rtrn = (byte)BackDoorRead(Param);
        }

        protected override void vread(out ushort rtrn)
        {
            rtrn = (ushort)BackDoorRead(Param);
        }

        protected override void vread(out uint rtrn)
        {
            rtrn = (uint)BackDoorRead(Param);
        }

        protected override void vread(out ulong rtrn)
        {
            rtrn = BackDoorRead(Param);
        }

        protected override void vwrite(byte value)
        {
            BackDoorWrite(value, Param);
        }

        protected override void vwrite(ushort value)
        {
            BackDoorWrite(value, Param);
        }

        protected override void vwrite(uint value)
        {
            BackDoorWrite(value, Param);
        }

        protected override void vwrite(ulong value)
        {
            BackDoorWrite(value, Param);
        }
    }
}
