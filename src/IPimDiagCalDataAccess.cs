namespace Keysight.ObtPhysics
{
    using System;


    /// <summary>
    /// Cal file reset flags
    /// </summary>
    public enum CalFileResetType
    {
        /// <summary>
        /// This type will attempt to reload the imported data
        /// </summary>
        ReloadData,

        /// <summary>
        /// This type will attempt to load the default data
        /// </summary>
        LoadDefaults,

        /// <summary>
        /// This type will attempt to delete local flash cal plus LoadDefaults
        /// </summary>
        LoadDefaultsAndPurgeLocal,

        /// <summary>
        /// This type will attempt to delete the Alignment part of local flash cal plus LoadDefaults
        /// </summary>
        LoadDefaultsAndPurgeLocalAlignmentsOnly,

        /// <summary>
        /// This type will attempt to delete the Factory part of local flash cal plus LoadDefaults
        /// </summary>
        LoadDefaultsAndPurgeLocalFactoryOnly

    }

    /// <summary>
    /// Interface that provides a number of methods to access the Factory and Alignment cal files
    /// </summary>  
    public interface IPimDiagCalDataAccess
    {
        /// <summary>
        /// Clears the cal file.
        /// </summary>
        /// <param name="fileN">The file N.</param>
        void ClearCalFile(int fileN);

        /// <summary>
        /// Loads the default cal data.
        /// </summary>
        /// <param name="fileN">Type of the file. "factory" or "alignment"</param>
        /// <param name="purge">whether to purge or load default</param>
        void LoadDefaultCalData(int fileN, bool purge);

        /// <summary>
        /// Loads import cal data and initialize the local memory
        /// This includes pre-allocation of the local "Alignment" file OR "Factory" file based on parent.
        /// </summary>
        /// <param name="fileN">Type of the file. "factory" or "alignment"</param>
        void LoadImportCalData(int fileN);

        /// <summary>
        /// Resets all calibration data.
        /// </summary>
        /// <param name="level">A flag <see cref="CalFileResetType"/></param>
        void ResetAllCalData(CalFileResetType level);

        /// <summary>
        /// Writes an entire cal file
        /// </summary>
        /// <param name="fileN">fileN indicates "Alignment" OR "Factory"</param>
        void WriteCalFile(int fileN);

        /// <summary>
        /// Reads an entire cal file
        /// </summary>
        /// <param name="fileN">fileN indicates "Alignment" OR "Factory"</param>
        void ReadCalFile(int fileN);


        /// <summary>
        /// Sets the cal file value.
        /// </summary>
        /// <param name="fileN">fileN indicates "Alignment" OR "Factory"</param>
        /// <param name="index">The index.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        bool SetCalFileValue(int fileN, int index, double value);

        /// <summary>
        /// Sets the range of indices to values.
        /// </summary>
        /// <param name="fileN">fileN indicates "Alignment" OR "Factory"</param>
        /// <param name="startindex">The start index.</param>
        /// <param name="endindex">The end index.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value);

        /// <summary>
        /// Gets the cal file value.
        /// </summary>
        /// <param name="fileN">fileN indicates "Alignment" OR "Factory"</param>
        /// <param name="index">The index.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        bool GetCalFileValue(int fileN, int index, out double value);


        /// <summary>
        /// Gets range of indices.
        /// </summary>
        /// <param name="fileN">fileN indicates "Alignment" OR "Factory"</param>
        /// <param name="startindex">The start index.</param>
        /// <param name="endindex">The end index.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value);
    }



}
