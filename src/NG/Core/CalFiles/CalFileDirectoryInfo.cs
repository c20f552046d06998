using System.IO;


namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
	public class CalFileDirectoryInfo
	{
		/// <summary>
		/// Gets the name of the rev b different directory under the calibration directory.
		/// </summary>
		/// <param name="fullpath">if set to <c>true</c> [fullpath].</param>
		/// <returns></returns>
		public static string GetPrimaryDirectory(bool fullpath)
		{
			// Returns either the bare folder name "PrimaryCalFiles" or that name under
			// GetBasePath.
			return fullpath ? Path.Combine(CalFileDirectoryInfo.GetBasePath(), "PrimaryCalFiles") : "PrimaryCalFiles";
		}

		public static string GetBasePath()
		{
			return ConfigDir.GetAlignDataStorageFolder();
		}
	}
}
