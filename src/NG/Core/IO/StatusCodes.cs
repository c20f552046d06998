namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// VISA completion and error codes, named in the message of a VisaException.
    /// </summary>
    public enum StatusCodes
    {
        VI_SUCCESS = 0,
        VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E),
        VI_ERROR_INV_EXPR = unchecked((int)0xBFFF0010),
        VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011),
    }
}
