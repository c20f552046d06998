using System;
using Agilent.Physics.Logging;
using System.IO;
using System.Collections.Generic;

namespace Keysight.ObtPhysics
{
    /// <summary>
    /// ConfigDir performs services for determining where config files are located, based on which application is being ran.
    /// Config files are located in the public application directory and are as follows.
    /// This class provides access to those files such as InstallInfo.xml, RuntimeCompress.xml, HardwareGraph.xml
    /// 
    /// These files must exist in user account.
    /// 
    /// </summary>
    public static class ConfigDir
    {
        /// <summary>
        /// This should be always set to false, except in API Test Apps or other standalone development tools.
        /// API Test Apps that use HarwareGraph do override this and set it to true.
        /// </summary>
        public static bool StandaloneApp = false;
        

        /// <summary>
        /// This should be always set to true, except in API Test Apps 
        /// </summary>
        public static bool AlignmentFallbackToCDrive = true;
        
        /// <summary>
        /// Returns the root of the instruments appdata and programdata folder
        /// </summary>
        /// <returns></returns>
        public static string GetInstrumentFolder()
        {            
            // Priority order is StandaloneApp first, then whether E:\AlignDataStorage exists, then
            // common application data. The E: check looks for AlignDataStorage but returns
            // E:\Keysight\Instrument.
            string folder = String.Empty;
            if (StandaloneApp) folder = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\X Application Series"); //dev only, allows use of app with its own specilized folder (no arrivals folder)
            else if (Directory.Exists(@"E:\AlignDataStorage")) folder = Path.GetFullPath(Path.Combine(@"E:\", "Keysight\\Instrument")); //sysemi
            else folder = Path.GetFullPath(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\X-Series Instrument")); //installed instrument
            return folder;
        }


        /// <summary>
        /// Returns the AlignDataStorage folder for the current application
        /// </summary>
        /// <returns></returns>
        public static string GetAlignDataStorageFolder()
        {
            // Uses the same order as GetInstrumentFolder, so both pick the same branch.
            // AlignmentFallbackToCDrive is consulted only when the app is not standalone and
            // E:\AlignDataStorage is absent; set false, it picks the ProgramData path.
            string folderPath = String.Empty;
            if (StandaloneApp) folderPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\X Application Series\\AlignDataStorage"); //dev only, allows use of app with its own specilized folder (no arrivals folder)            
            else if (Directory.Exists(@"E:\AlignDataStorage")) folderPath = @"E:\AlignDataStorage"; //use explicit existing data storage as highest priority
            else if (AlignmentFallbackToCDrive) folderPath = @"C:\AlignDataStorage";   // <---- new shared data storage location as fallback on top-level (E.g., c:\AlignDataStorage), fails if E: policy deployed
            else folderPath = Path.GetFullPath(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\X-Series Instrument\\AlignDataStorage"));  //backward compat with legacy ProgramData setup
            return folderPath;
        }


        /// <summary>
        /// Verifies folder location for file.
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns>Error message if folder cannot be written to.</returns>
        public static string VerifyFolder(string folderPath)
        {
            string folderResult = "";
            // A folder that already exists returns an empty string with its attributes and
            // permissions untouched; access rules are applied only when this call creates it.
            if (!Directory.Exists(folderPath))
            {
                try
                {                    
                    Directory.CreateDirectory(folderPath);

                    // Set the Security policies on the new directory
                    //set security policies for new folder, by using CreateDirectory & SetAccessControl instead of CreateDirectory, policies (Modification of files & local ownership) do not get enforced
                    FileAttributes attributes;
                    DirectoryInfo dInfo = new DirectoryInfo(folderPath);
                    attributes = dInfo.Attributes;
                    // Clears only the ReadOnly bit and keeps the other attributes.
                    attributes &= ~FileAttributes.ReadOnly;
                    dInfo.Attributes = attributes;
                    System.Security.AccessControl.DirectorySecurity dirSecurity = dInfo.GetAccessControl();
                    // Grants everyone, by its well-known SID, rights to modify files but not their
                    // permissions or ownership. ContainerInherit|ObjectInherit carries the rule to
                    // subfolders and files, and NoPropagateInherit limits it to the direct children.
                    dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.FileSystemRights.Modify,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
                    dInfo.SetAccessControl(dirSecurity);
                }
                catch (Exception e)
                {
                    // Any failure, including one after CreateDirectory succeeded, becomes the
                    // returned message. The folder may then exist without the added rule, and the
                    // next call will skip it because it exists.
                    folderResult = String.Format("Error setting up folder: {0}. {1}: {2}", folderPath, e.GetType().Name, e.Message);
                }
            }
            return folderResult;
        }


        /// <summary>
        /// Verifies base folders at application startup.  At present simply verifies permissions on folders.
        /// </summary>
        /// <param name="errList"></param>
        public static void StartupVerifyBaseFolders(List<string> errList)
        {
            //create AlignDataStorage folder if needed.
            string errMsg = VerifyFolder(GetAlignDataStorageFolder());
            // Errors are collected rather than thrown, so the instrument folder is still tried
            // when the first folder fails.
            if (!String.IsNullOrEmpty(errMsg)) errList.Add(errMsg);
            
            //create instrument folder if needed
            errMsg = VerifyFolder(GetInstrumentFolder());
            if (!String.IsNullOrEmpty(errMsg)) errList.Add(errMsg);
        }



        /// <summary>
        /// Gets the full path for a given override file.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string GetOverrideFileName(string filename)
        {
            // Does not check that the folder or file exists; it only builds the path.
            return Path.Combine(GetAlignDataStorageFolder(), filename);            
        }


    }
}
