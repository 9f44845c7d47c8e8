/*
 * Static helpers over byte arrays: searching for a byte or a byte sequence, slicing and
 * concatenating arrays, reading ASCII text up to a delimiter, a run-length style packing, counting
 * byte frequencies and ranking them, and setting or testing single bits. No state is shared.
 * Searches return -1 when nothing matches, and the slicing helpers build on them: SubRightBytes
 * and SubLeftBytes split around the first match from IndexOf, and ReadString combines IndexOf,
 * SubBytes and GetString.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Calnodex
{
    public static class Bytes
    {

        /// <summary>
        /// Jumps to the next byte equal to sp[0], then lets Equal check the whole pattern there,
        /// and on a mismatch resumes one byte later. For example, content {1,2,1,3} with sp {1,3}
        /// fails at 0 and matches at 2.
        /// </summary>
        public static int IndexOf(byte[] content, byte[] sp, int start)
        {
            int j = start;
            if (content.Length < sp.Length)
                return -1;
            while (j < content.Length)
            {
                while (j < content.Length && content[j] != sp[0])
                    j++;
                if (j < content.Length && content[j] == sp[0])
                {
                    if (Equal(content, j, sp))
                        return j;
                    j++;
                }
            }
            return -1;
        }
        /// <summary>
        /// Same result as IndexOf, but compared inline. Stopping j at content.Length - sp.Length
        /// keeps content[j + i] in range. When sp is longer than content, that bound is negative
        /// and the method returns -1.
        /// </summary>
        public static int IndexOf1(byte[] content, byte[] sp, int start)
        {
            int j = start;
            int run = content.Length - sp.Length;
            int i = 0;
            while (j <= run)
            {
                if (content[j] == sp[0])
                {
                    i = 1;
                    while (i < sp.Length)
                    {
                        if (content[j + i] != sp[i])
                            break;
                        i++;
                    }
                    if (i == sp.Length)
                        return j;
                }
                j++;
            }
            return -1;
        }
        /// <summary>
        /// Returns the first position at or after start that holds sp, or -1.
        /// </summary>
        public static int IndexOf(byte[] content, byte sp, int start)
        {
            int j = start;
            while (j < content.Length && content[j] != sp)
                j++;
            if (j < content.Length && content[j] == sp)
                return j;
            return -1;
        }
        /// <summary>
        /// Decodes the bytes from start up to, but not including, the first sp. It returns "" when
        /// sp is absent, sits at index 0, or directly follows start. For example, "ab;" with ';'
        /// from 0 gives index 2 and then "ab".
        /// </summary>
        public static string ReadString(byte[] content, byte sp, int start)
        {
            int index = IndexOf(content, sp, start);
            if (index > 0)
            {
                byte[] fileName = SubBytes(content, start, index - start);
                if (fileName != null && fileName.Length > 0)
                {
                    return GetString(fileName);
                }
            }
            return "";
        }


        /// <summary>
        /// The caller must keep start + length within data.
        /// </summary>
        public static byte[] SubBytes(byte[] data, int start, int length)
        {
            byte[] b = new byte[length];
            int end = start + length;
            int index = 0;
            for (int i = start; i < end; i++)
            {
                b[index] = data[i];
                index++;
            }
            return b;
        }
        /// <summary>
        /// Copies everything from start to the end of data.
        /// </summary>
        public static byte[] SubBytes(byte[] data, int start)
        {
            byte[] b = new byte[data.Length - start];
            int index = 0;
            for (int i = start; i < data.Length; i++)
            {
                b[index] = data[i];
                index++;
            }
            return b;
        }
        public static byte[] AddBytes(byte[] data, byte[] data1)
        {
            byte[] bytes = new byte[data.Length + data1.Length];
            Buffer.BlockCopy(data, 0, bytes, 0, data.Length);
            Buffer.BlockCopy(data1, 0, bytes, data.Length, data1.Length);
            return bytes;
        }
        /// <summary>
        /// Bytes before the first occurrence of sp, or an empty array if sp is absent.
        /// </summary>
        public static byte[] SubRightBytes(byte[] data, byte[] sp)
        {
            int index = IndexOf(data, sp, 0);
            if (index == -1)
                return new byte[0];
            return SubBytes(data, 0, index);
        }
        /// <summary>
        /// Bytes after the first occurrence of sp, with the pattern itself excluded.
        /// </summary>
        public static byte[] SubLeftBytes(byte[] data, byte[] sp)
        {
            int index = IndexOf(data, sp, 0);
            if (index == -1)
                return new byte[0];
            return SubBytes(data, index + sp.Length);
        }
        public static string GetString(byte[] data)
        {
            // Encoding.ASCII decodes bytes above 127 as '?'.
            return Encoding.ASCII.GetString(data);
        }
        /// <summary>
        /// Returns false, rather than reading past the end, when b would extend beyond data.
        /// </summary>
        public static bool Equal(byte[] data, int start, byte[] b)
        {
            int ls = start;
            int max = ls + b.Length;
            int index = 0;
            if (max > data.Length)
                return false;
            while (ls < max)
            {
                if (data[ls] != b[index])
                    return false;
                index++;
                ls++;
            }
            return true;
        }
        /// <summary>
        /// Packs runs of equal bytes. The second byte of a run is written and followed by a count
        /// of the further repeats. pre starts different from bytes[0] so that the first byte never
        /// counts as a repeat. Trace: {5,5,5,5,7} gives 5, 5, 2, 7, then one zero, because the
        /// result is resized to at least the input length.
        /// </summary>
        public static byte[] ZipByte(byte[] bytes)
        {
            byte[] data = new byte[bytes.Length * 2];
            byte pre = (byte)(bytes[0] + 1);
            byte bc;
            int index = 0;
            byte b;
            for (int i = 0; i < bytes.Length; i++)
            {
                b = bytes[i];
                if (b == pre)
                {
                    data[index] = b;
                    bc = 0;
                    i++;
                    while (i < bytes.Length && b == bytes[i])
                    {
                        i++;
                        bc++;
                    }
                    // Steps back because the for loop's i++ would otherwise skip the first byte
                    // after the run.
                    i--;
                    index++;
                    data[index] = bc;
                }
                else
                {
                    data[index] = b;
                }
                pre = b;
                index++;
            }
            Array.Resize(ref data, Math.Max(bytes.Length, index));
            return data;
        }
        /// <summary>
        /// Returns 256 counts indexed by byte value, or null for a null or empty buffer.
        /// </summary>
        public static int[] Frequency(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
                return null;
            int[] bc = new int[256];
            for (int i = 0; i < buffer.Length; i++)
                bc[buffer[i]]++;
            return bc;
        }
        /// <summary>
        /// Returns indices ordered by descending value. For example, {3,9,1} gives {1,0,2}.
        /// List.Sort is not stable, so equal values may come out in any order.
        /// </summary>
        public static int[] GetSort(int[] data)
        {
            List<int> index = new List<int>();
            for (int i = 0; i < data.Length; i++)
            {
                index.Add(i);
            }
            index.Sort((a, b) => (data[b] - data[a]));
            return index.ToArray();
        }
        /// <summary>
        /// pos 0 is the least significant bit, so IsBitSet(4, 2) is true.
        /// </summary>
        public static bool IsBitSet(byte b, int pos)
        {
            if (pos < 0 || pos > 7)
            {
                throw new ArgumentOutOfRangeException("pos", "Index must be in the range of 0-7.");
            }
            return (b & (1 << pos)) != 0;
        }
        public static byte SetBit(byte b, int pos)
        {
            if (pos < 0 || pos > 7)
            {
                throw new ArgumentOutOfRangeException("pos", "Index must be in the range of 0-7.");
            }
            // ORs in the mask, so an already set bit stays set.
            return (byte)(b | (1 << pos));
        }
        public static byte UnsetBit(byte b, int pos)
        {
            if (pos < 0 || pos > 7)
            {
                throw new ArgumentOutOfRangeException("pos", "Index must be in the range of 0-7.");
            }
            // ANDs with the inverted mask, which clears only that bit.
            return (byte)(b & ~(1 << pos));
        }
        public static byte ToggleBit(byte b, int pos)
        {
            if (pos < 0 || pos > 7)
            {
                throw new ArgumentOutOfRangeException("pos", "Index must be in the range of 0-7.");
            }
            // XOR flips the bit either way.
            return (byte)(b ^ (1 << pos));
        }
        public static string ToBinaryString(byte b)
        {
            // Pads to eight characters, so 5 becomes "00000101".
            return Convert.ToString(b, 2).PadLeft(8, '0');
        }
        /// <summary>
        /// Sums the lengths first to allocate once, then copies each array in list order.
        /// </summary>
        public static byte[] Join(List<byte[]> b)
        {
            int len = 0;
            for (int i = 0; i < b.Count; i++)
            {
                len += b[i].Length;
            }
            byte[] data = new byte[len];
            int index = 0;
            for ( int i = 0;i<b.Count;i++ )
            {
                byte[] md = b[i];
                Buffer.BlockCopy(md, 0, data, index, md.Length);
                index += md.Length;
            }
            return data;
        }
    }
}
