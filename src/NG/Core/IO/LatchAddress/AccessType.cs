namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Access type for an address
    /// </summary>
    public enum AccessType
    {
        /// <summary>
        /// Read and write
        /// </summary>
        RW,
        /// <summary>
        /// Read-only
        /// </summary>
        RO,
        /// <summary>
        /// Write-only
        /// </summary>
        WO,
        /// <summary>
        /// Write and read
        /// </summary>
        WR,
    };
}
