namespace Agilent.Physics
{
    /// <summary>
    /// Defines the kind of waveform to be used by a hardware device that has a waveform output, like Arb or SSE.
    /// </summary>
    public enum CRFSWaveformType
    {
        /// <summary>
        /// No waveform
        /// </summary>
        CW = 0,

        /// <summary>
        /// Single - waveform as an Arb recipe
        /// </summary>
        ARB = 1,

        /// <summary>
        /// Waveform Sequence as an SSE recipe
        /// </summary>
        Sequence = 2,

        /// <summary>
        /// As Previous
        /// </summary>
        AsPrevious = 3,
    }

    // These values must match the IIR Daughter Card Part Numbers
    public enum CRFSourceRFIO
    {
        /// <summary>
        /// Values are not in declaration order; the number itself is the part number, so never
        /// renumber.
        /// </summary>
        No_RFIO = 3,
        IFInputOutput1 = 11,
        IFInputOutput2 = 12,

        RFHalfDuplex_1 = 5,
        RFHalfDuplex_2 = 6,
        RFHalfDuplex_3 = 14,
        RFHalfDuplex_4 = 15,
        RFHalfDuplex_5 = 16,
        RFHalfDuplex_6 = 17,

        DpHalfDuplex_1 = 18,
        DpHalfDuplex_2 = 19,
        DpHalfDuplex_3 = 20,
        DpHalfDuplex_4 = 21,
        DpHalfDuplex_5 = 22,
        DpHalfDuplex_6 = 23
    }

    /// <summary>
    /// Various hardware based trigger input possibilities.
    /// </summary>
    public enum CRFSTriggerSource
    {
        /// <summary>
        /// Values have gaps; they are hardware codes, not positions.
        /// </summary>
        Bus = 0,
        Ext2 = 2,
        Receiver = 3,
        Free = 5,
        Ext1 = 6,
        Ext3 = 7,
        Ext4 = 8,
        PxiTrig0 = 9,
        PxiTrig1 = 10,
        PxiTrig2 = 11,
        PxiTrig3 = 12,
        PxiTrig4 = 13,
        PxiTrig5 = 14,
        PxiTrig6 = 15,
        PxiTrig7 = 16
    }

    /// <summary>
    /// A starting set of hardware trigger output connections.
    /// </summary>
    public enum CRFSTriggerOutput
    {
        None = 0,
        Receiver = 1,
        ExtOut2 = 2,
        ExtOut1 = 3,
        ExtOut3 = 4,
        ExtOut4 = 5,
        PXIOut = 6
    }

    public enum SacqReturnCODE
    {
        sacqReturnOK,
        sacqReturnABORTED,
        sacqReturnRESOURCE_MISSING,
        sacqReturnTRIGGER_TIMEOUT,
        sacqReturnACQ_FAILURE,
        sacqReturnFAILURE,
        sacqReturnAUTOTRIGGERED,
    }
}
