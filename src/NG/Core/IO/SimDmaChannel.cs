/*******************************************************************************
* This file is the separation of the simulation DMA code (no dependancies) from the
* rest of the DmaChannel.cs file. This way in the Hardware Emulator we can compile and use the code
* that offers begin/drain weighted etc, which features are dependant upon this simulation code.
********************************************************************************/

namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// A DMA channel that is dummied out for simulation and not base on visa resources
    /// </summary>
    public class SimDmaChannel : DmaChannel
    {
        /// <summary>
        /// Build simulated "read only" dma channel that does not have dna actual session behind
        /// </summary>
        public SimDmaChannel()
        {
            // There is no VISA session; this lock serves only callers that lock on it themselves.
            Lock = new object();
        }
        /// <summary>
        /// Read in to the data buffer 
        /// </summary>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="barOffset"></param>
        public override void Read(int length, long[] data, int barOffset=0)
        {
            // Fills the first length elements with a fixed pattern and ignores barOffset. A data
            // array shorter than length throws IndexOutOfRangeException.
            for (int i = 0; i < length; ++i)
                data[i] = 0x00A000B000C000D0;
        }

        /// <summary>
        /// Read in to the data buffer 
        /// </summary>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="barOffset"></param>
        public override void ReadChunky(int length, long[] data, int barOffset=0)
        {
            // Uses the same pattern as Read, so the chunked and plain reads return identical data
            // in simulation.
            for (int i = 0; i < length; ++i)
                data[i] = 0x00A000B000C000D0;
        }

        /// <summary>
        /// Do nothing. This is an empty overload of the API
        /// </summary>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="barOffset"></param>
        public override void Write(int length, long[] data, int barOffset=0)
        {}

        /// <summary>
        /// Do nothing. This is an empty overload of the API
        /// </summary>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="barOffset"></param>
        public override void Write(int length, int[] data, int barOffset=0)
        {}

        /// <summary>
        /// Do nothing. This is an empty overload of the API.
        /// </summary>
        public override void Close()
        {}
    }
}
