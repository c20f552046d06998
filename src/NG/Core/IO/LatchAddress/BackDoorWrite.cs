namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Back door write access delegate
    /// </summary>
    /// <param name="value">Write value</param>
    /// <param name="param">User-supplied parameter</param>
    public delegate void BackDoorWrite(ulong value, int param);
}
