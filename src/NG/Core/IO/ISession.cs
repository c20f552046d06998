/*
 * Declares a disposable I/O session that is opened on a resource string with a timeout and offers
 * 16-, 32- and 64-bit reads and writes at an offset within a numbered bar.
 */
using System;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    public interface ISession : IDisposable
    {
        void Open(string resource, int timeout);
        object ExternalSessionLock { get; set; }
        void Close();
        string ResourceDescriptor { get; }
        bool IsSimulated { get; }
        int GetSessionAttribute(int attribute);
        void SetSessionAttribute(int attribute, int value);
        short In16(short bar, int offset);
        int In32(short bar, int offset);
        /// <summary>
        /// The 64-bit accessors take a long offset, while the narrower ones take an int.
        /// </summary>
        long In64(short bar, long barOffset);
        void Out16(short bar, int offset, short value);
        void Out32(short bar, int offset, int value);
        void Out64(short bar, long barOffset, long writeValue);
    }
}
