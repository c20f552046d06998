/*
 * Lets callers list analog test point names and measure one by name.
 */
namespace Keysight.ObtPhysics.NG.Core.IO
{
    public interface IAnalogDebug
    {
        string[] GetAllTestPoints();

        double MeasureTestPoint(string name);

    }
}
