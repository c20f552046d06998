namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Interface class to access Chip(FPGA) Flash memory for a PXI device
    /// </summary>
    public interface ISmartFlash
    {
        /// <summary>
        /// Erases, writes and verifies flash data. Handles error checking
        /// </summary>
        /// <param name="address">Destination start address</param>
        /// <param name="data">Data for flash</param>
        /// <param name="startIndex">Starting index into the array</param>
        /// <param name="numberOfBytesToWrite">Number of bytes to be written</param>
        /// <param name="retryAttempts">The number of times to attempt verification after the initial attempt to write data.
        /// The retry attempts are also applied to the preceding erase operation in case an erase verification fails.</param>
        void WriteEraseVerify(uint address, byte[] data, uint startIndex, uint numberOfBytesToWrite, uint retryAttempts);

        /// <summary>
        /// Flash read method. Handles error checking
        /// </summary>
        /// <param name="address">Source start address</param>
        /// <param name="data">Destination array</param>
        /// <param name="startIndex">Destination array start index</param>
        /// <param name="numberOfBytesToRead">Number of bytes to be read</param>
        /// <param name="retryAttempts">
        /// The number of times to attempt loading data. This will apply for each 4kB block that is read.            
        /// </param>
        void Read(uint address, byte[] data, uint startIndex, uint numberOfBytesToRead, uint retryAttempts = 1);
    }
}
