namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Hardware address space
    /// </summary>
    public enum AddressSpace : short
    {
        /// <summary>
        /// NI IO PXI BAR 0, defined in 3u FPGA
        /// </summary>
        PxiBar0 = 11,
        /// <summary>
        /// NI IO PXI BAR 1, defined in 3u FPGA
        /// </summary>
        PxiBar1,
        /// <summary>
        /// NI IO PXI BAR 2, defined in 3u FPGA
        /// </summary>
        PxiBar2,
        /// <summary>
        /// NI IO PXI BAR 3, defined in 3u FPGA
        /// </summary>
        PxiBar3,
        /// <summary>
        /// A32 register space, where the standard version register is read
        /// </summary>
        RegA32 = 3,
    };
}
