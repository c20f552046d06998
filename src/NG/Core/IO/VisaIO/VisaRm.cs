/*
 * Keeps one process-wide VISA default resource manager session, opened on first use, and uses it
 * to list instrument resources matching a search expression. Open and FindModules take the same
 * lock, so only one of them talks to the resource manager at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using AgVisa32Lib;

namespace Keysight.ObtPhysics.NG.Core.IO.VisaIO
{
    public class VisaRm
    {
        #region members

        private static readonly object mResourceManagerLock = new object();
        /// <summary>
        /// Zero means no resource manager is open; GetRm returns 0 when opening failed.
        /// </summary>
        private static int m_resourceManager = 0;

        #endregion
        #region methods

        public static bool Open()
        {
            lock (mResourceManagerLock) {
                // An already open manager counts as success; otherwise any status at or above
                // VI_SUCCESS does.
                return m_resourceManager != 0 || AgVisa32.viOpenDefaultRM(out m_resourceManager) >= VisaConstants.VI_SUCCESS;
            }
        }

        public static void Close()
        {
            if (m_resourceManager != 0) {
                AgVisa32.viClose(m_resourceManager);
                // Reset so the next Open or GetRm opens a fresh resource manager.
                m_resourceManager = 0;
            }
        }

        public static int GetRm()
        {
            Open();
            return m_resourceManager;
        }
        /// <summary>
        /// In most instances, should be able to use :
        /// "AG33522A?*INSTR" - exact arb name match
        /// "?*33500?*INSTR" - exact arb family match
        /// or just
        /// "?*"
        /// </summary>
        /// <param name="searchFilter"></param>
        /// <returns></returns>
        public static List<string> FindModules(string searchFilter = @"?*INSTR")
        {
            const int MAX_SIZE = 256; // max length of VISA strings
            int rm = GetRm();
            var list = new List<string>();

            lock (mResourceManagerLock) {
                try {
                    var sb = new StringBuilder(MAX_SIZE);
                    int hfindlist;
                    int numFound;
                    // viFindRsrc returns the first match in sb along with the total count, so the
                    // loop below fetches only the remaining numFound - 1 names.
                    if (rm != 0 && AgVisa32.viFindRsrc(rm, searchFilter, out hfindlist, out numFound, sb) >= VisaConstants.VI_SUCCESS) {
                        try {
                            // there's a bug in the VISA dll that it apparently returns a null resource but it says it's SUCCESS
                            if (!string.IsNullOrEmpty(sb.ToString())) {
                                list.Add(sb.ToString());
                            }

                            for (int i = 1; i < numFound; i++) {
                                sb = new StringBuilder(MAX_SIZE);
                                // Only an exact success code adds a name here, unlike the first
                                // call, which accepts any status at or above VI_SUCCESS.
                                if (AgVisa32.viFindNext(hfindlist, sb) == VisaConstants.VI_SUCCESS) {
                                    if (!string.IsNullOrEmpty(sb.ToString())) {
                                        list.Add(sb.ToString());
                                    }
                                }
                            }
                        } catch (Exception e) {
                            Trace.WriteLine("Unexpected exception in viFindRsrc() or viFindNext() error, " + e.Message);
                        }
                        // Reached even when name retrieval threw, since the inner catch swallows
                        // the exception.
                        AgVisa32.viClose(hfindlist);
                    }

                } catch (Exception e) {
                    Trace.WriteLine("Unexpected exception while finding modules, " + e.Message);
                }
            }
            // An empty list means no match, no resource manager, or an error that was only traced.
            return list;
        }
        #endregion
    }
}
