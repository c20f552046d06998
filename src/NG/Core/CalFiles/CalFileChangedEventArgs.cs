using System;

namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
    /// <summary>
    /// Carries the flat index and new value of one changed element, as used by CalFile.ItemChanged.
    /// </summary>
    public class CalFileChangedEventArgs
    {
        public CalFileChangedEventArgs()
        {
        }

        /// <summary>
        /// Construcotr
        /// </summary>
        /// <param name="indexIn"> Index of Updated Variable </param>
        /// <param name="valueIn"> Value </param>
        public CalFileChangedEventArgs(int indexIn, double valueIn)
        {
            this.Index = indexIn;
            this.Value = valueIn;
        }

        /// <summary>
        /// Gets/Sets the Index
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets/Sets the Value
        /// </summary>
        public double Value { get; set; }
    }
}
