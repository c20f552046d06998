namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Backdoor read access delegate
    /// </summary>
    /// <param name="param">User-supplied parameter</param>
    /// <returns>Value</returns>
    public delegate ulong BackDoorRead(int param);
}
