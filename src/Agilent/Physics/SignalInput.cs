/*
 * Names signal input ports with fixed integer codes that fall into three separate numeric ranges.
 */
namespace Agilent.Physics
{
    public enum SignalInput
    {
        IFInputOutput1 = 25,
        IFInputOutput2,
        /// <summary>
        /// Codes drop to 15 here, so declaration order is not numeric order.
        /// </summary>
        RFHalfDuplex1 = 15,
        RFHalfDuplex2,
        RFHalfDuplex3 = 21,
        RFHalfDuplex4,
        RFHalfDuplex5,
        RFHalfDuplex6,
        DpHalfDuplex1 = 29,
        DpHalfDuplex2,
        DpHalfDuplex3,
        DpHalfDuplex4,
        DpHalfDuplex5,
        DpHalfDuplex6,
    }

}
