/*
 * Replacement for the SupportClass helper of the MP3Sharp library (the Java-to-C# support code),
 * whose fragments sit in src/Calnodex/Audio/MP3 and which no registry serves. Only the members
 * those fragments call: Identity (a Java literal as a number), URShift (Java's >>> on int) and
 * WriteStackTrace (Java's printStackTrace).
 */
using System;
using System.IO;

namespace Calnodex.Audio.MP3.Support
{
    internal class SupportClass
    {
        /// <summary>
        /// The value itself; the callers cast it to the width they need, as Java's casts do.
        /// </summary>
        public static long Identity(long literal)
        {
            return literal;
        }

        /// <summary>
        /// Shifts right by bits, filling with zeros from the left (Java's &gt;&gt;&gt;).
        /// </summary>
        public static int URShift(int number, int bits)
        {
            return (int)((uint)number >> bits);
        }

        /// <summary>
        /// Writes the exception and its stack trace to the writer.
        /// </summary>
        public static void WriteStackTrace(Exception throwable, TextWriter stream)
        {
            stream.Write(throwable.StackTrace);
            stream.Flush();
        }
    }
}
