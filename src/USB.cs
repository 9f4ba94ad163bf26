using Microsoft.Win32.SafeHandles;
using System;
using System.IO;

namespace PROTOCOL
{
    /// <summary>
    /// Sends and reads whole reports through the device handles that the caller opened. Each
    /// call wraps the handle in a stream that does not own it, so the handle stays open.
    /// </summary>
    public static class USB
    {
        /// <summary>
        /// Writes the first Size bytes of the buffer as one report and returns the count written.
        /// </summary>
        public static uint sendPacket(SafeFileHandle WriteHandle, byte[] Buffer, int Size)
        {
            using (FileStream stream = new FileStream(new SafeFileHandle(WriteHandle.DangerousGetHandle(), false), FileAccess.Write, 1))
            {
                stream.Write(Buffer, 0, Size);
            }
            return (uint)Size;
        }

        /// <summary>
        /// Reads one report of Size bytes into the buffer and sets BytesRead to the count read.
        /// With WaitForWholeReport it reads until the whole report is in, else it returns after
        /// the first read; it also returns when the stream ends.
        /// </summary>
        public static void receivePacket(SafeFileHandle ReadHandle, byte[] Buffer, int Size, ref UInt32 BytesRead, bool WaitForWholeReport)
        {
            using (FileStream stream = new FileStream(new SafeFileHandle(ReadHandle.DangerousGetHandle(), false), FileAccess.Read, 1))
            {
                int count;
                BytesRead = 0;
                do
                {
                    count = stream.Read(Buffer, (int)BytesRead, Size - (int)BytesRead);
                    BytesRead += (uint)count;
                }
                while (WaitForWholeReport && count > 0 && BytesRead < Size);
            }
        }
    }
}
