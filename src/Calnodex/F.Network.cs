/*
 * Helpers of F used by the network tools and their neighbours: saving received files (DumpFile).
 */
using System;

namespace Calnodex
{
    public static partial class F
    {
        /// <summary>
        /// Writes the bytes to the file, as DumpFileSilent does, and tells the user where.
        /// </summary>
        public static void DumpFile(byte[] data, string path)
        {
            DumpFileSilent(data, path);
            Notify("Save file:" + path);
        }
    }
}
