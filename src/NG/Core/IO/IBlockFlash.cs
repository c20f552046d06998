namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Interface class to access FPGA Flash memory for a PXI device
    /// </summary>
    public interface IBlockFlash
    {
        /// <summary>
        /// Initializes the Flash object. Handles error checking
        /// This method must be called before performing any operations using this object
        /// Throws a Physics Exception if error occurs
        /// </summary>
        void Init();

        /// <summary>
        /// Gets the min erase block size.
        /// </summary>
        /// <value>The size of the erase block.</value>
        uint EraseBlockSize { get; }

        /// <summary>
        /// Gets the write byte alignment.
        /// </summary>
        /// <value>The write byte alignment.</value>
        uint WriteByteAlignment { get; }

        /// <summary>
        /// Gets the read chunk size.
        /// </summary>
        /// <value>The read chunk size.</value>
        uint ReadChunkSize { get; }

        /// <summary>
        /// Gets the write chunk size.
        /// </summary>
        /// <value>The write chunk size.</value>
        uint WriteChunkSize { get; }

        /// <summary>
        /// Gets the word alignment.
        /// </summary>
        /// <value>The word alignment.</value>
        uint WordAlignment { get; }

        /// <summary>
        /// Erases the block. Handles error checking
        /// This erase method does not do a verify after erase. Verify erase by calling verify erase yourself
        /// </summary>
        /// <param name="address">Starting address</param>
        /// <param name="size">Number of bytes to erase</param>
        void BlockErase(uint address, uint size);

        /// <summary>
        /// Flash write method. Handles error checking
        /// This write method does not do a verify after write. Verify the write yourself
        /// </summary>
        /// <param name="address">Destination start address</param>
        /// <param name="data">Data for flash</param>
        /// <param name="startIndex">Starting index into the array</param>
        /// <param name="numberOfBytesToWrite">Number of bytes to be written</param>
        void BlockWrite(uint address, byte[] data, uint startIndex, uint numberOfBytesToWrite);

        /// <summary>
        /// Flash read method. Handles error checking
        /// </summary>
        /// <param name="address">Source start address</param>
        /// <param name="data">Destination array</param>
        /// <param name="startIndex">Destination array start index</param>
        /// <param name="numberOfBytesToRead">Number of bytes to be read</param>
        void BlockRead(uint address, byte[] data, uint startIndex, uint numberOfBytesToRead);

    }
}
