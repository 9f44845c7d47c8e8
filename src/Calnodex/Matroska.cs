/*
 * Parses a Matroska/EBML byte array held in memory. It reads and rewrites variable-length size
 * fields, finds the first Cluster after the EBML header and Segment, and walks the Clusters and
 * the SimpleBlocks inside them. GetElementSize and FirstBit decode every size field, while
 * GetCluster and GetSimpleBlock each read one element header and put the offset of the following
 * element in Next. Info chains these from offset 0 into a flat list of Cluster and SimpleBlock
 * objects in file order. NextCluster and NextBreak do the same walk but only return where the next
 * Cluster begins. No state is kept between calls, and all positions are byte offsets into the
 * caller's array.
 */
using System;
using System.Collections.Generic;
using Calnodex;

namespace Calnodex
{
    public static class Matroska
    {
        /// <summary>
        /// Decodes the EBML variable-length integer at p. The count of leading zero bits in the
        /// first byte gives the number of extra bytes, the marker bit is removed, and the bytes are
        /// combined big-endian. The width goes in Offset and the value in Length. Example: 0x42
        /// 0x86 gives first1 = 1, first byte 0x42 - 0x40 = 2, then 2*256 + 0x86 = 646, so BlockA(2,
        /// 646).
        /// </summary>
        public static BlockA GetElementSize(byte[] d, int p)
        {
            int number = 0;
            byte f = d[p];
            // A zero first byte gives -1, so the loop does not run and the result is BlockA(0, 0).
            int first1 = FirstBit(f);
            
            int offset = 0;
            for (int id = 0; id <= first1; id++)
            {
                byte k = d[p + offset];
                if (id == 0)
                {
                    // This is 1 << (7 - first1), because subtraction binds tighter than shift;
                    // subtracting it clears the marker bit.
                    k -= (byte)(1 << 7 - first1);
                }
                // Values wider than 32 bits keep only their low 32 bits in default unchecked int
                // arithmetic. An eight-byte all-ones size (0x01 then seven 0xFF) goes 255, 65535,
                // 16777215, then stays at -1, which GetCluster treats as unknown size.
                number = number * 256 + k;
                offset++;
            }
            return new BlockA(offset, number);
        }
        /// <summary>
        /// Counts the zero bits above the highest set bit, starting at bit 7, by shifting right
        /// until a nonzero value remains. Example: 0x1A (0001 1010) gives 3, and 0 gives -1.
        /// </summary>
        public static int FirstBit(byte n)
        {
            for (int i = 0; i < 8; i++)
            {
                int z = n >> 7-i;
                if (z>0)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Encodes number as an EBML size field in the smallest of one to four bytes by adding that
        /// width's marker bit. Each limit is one below the all-ones value of its width, so 127
        /// already takes two bytes. Example: 500 gives 500 + 16384 = 0x41F4, bytes 0x41 0xF4.
        /// </summary>
        public static byte[] SetSize(int number)
        {
            if (number <= 126)
            {
                int xx=number+128;
                return new byte[] { (byte)xx };
            }
            if (number <= 16382)
            {
                int xx=number+16384;
                return new byte[] { (byte)(xx >> 8),(byte)xx };
            }
            if (number <= 2097150)
            {
                int xx = number + 2097152;
                return new byte[] { (byte)(xx >> 16), (byte)(xx >> 8), (byte)xx };
            }
            // Anything above 2097150 takes four bytes, with marker 0x10 in the top byte.
            int xxx = number + 268435456;
            return new byte[] { (byte)(xxx >> 24),(byte)(xxx >> 16), (byte)(xxx >> 8), (byte)xxx };
        }
        /// <summary>
        /// Rewrites the size field at p in place with n, keeping the width it already has so no
        /// following byte moves. The field must be wide enough, because bits of n beyond its
        /// capacity are masked away. Fields of five to eight bytes hold n in their last four bytes,
        /// and the bytes between the marker and those four are set to zero.
        /// </summary>
        public static void ModNumber(byte[] d, int p, int n)
        {
            // Sua so gia tri o cho o vi tri p
            byte f = d[p];
            int first1 = FirstBit(f);
            // A first byte of 0 gives -1, which matches no case, so nothing is written.
            switch (first1)
            {
                case 0:d[p] = (byte)(0x80 | (n & 0x7F));
                    break;
                case 1:d[p] = (byte)(0x40 | ((n >> 8) & 0x3F)); d[p + 1] = (byte)n;
                    break;
                case 2:d[p] = (byte)(0x20 | ((n >> 16) & 0x1F)); d[p + 1] = (byte)(n >> 8);d[p + 2] = (byte)n;
                    break;
                case 3:d[p] = (byte)(0x10 | ((n >> 24) & 0x0F)); d[p + 1] = (byte)(n >> 16); d[p + 2] = (byte)(n >> 8); d[p + 3] = (byte)n;
                    break;
                case 4:d[p] = 0x08; d[p + 1] = (byte)(n >> 24); d[p + 2] = (byte)(n >> 16); d[p + 3] = (byte)(n >> 8); d[p + 4] = (byte)n;
                    break;
                case 5:d[p] = 0x04; d[p + 1] = 0; d[p + 2] = (byte)(n >> 24); d[p + 3] = (byte)(n >> 16); d[p + 4] = (byte)(n >> 8); d[p + 5] = (byte)n;
                    break;
                case 6:d[p] = 0x02; d[p + 1] = 0; d[p + 2] = 0; d[p + 3] = (byte)(n >> 24); d[p + 4] = (byte)(n >> 16); d[p + 5] = (byte)(n >> 8); d[p + 6] = (byte)n;
                    break;
                // An eight-byte width means the first byte is exactly 0x01, so it is left as it
                // is.
                case 7:d[p + 1] = 0; d[p + 2] = 0; d[p + 3] = 0; d[p + 4] = (byte)(n >> 24); d[p + 5] = (byte)(n >> 16); d[p + 6] = (byte)(n >> 8); d[p + 7] = (byte)n;
                    break;
            }
        }
        /// <summary>
        /// Reads c bytes from p as a big-endian unsigned number. A c of 0 or less returns 0, and
        /// more than four bytes keep only the low 32 bits.
        /// </summary>
        public static int GetIntByte(byte[] d, int p, int c)
        {
            int numer = 0;
            for (int i = 0; i < c; i++)
            {
                byte b = d[p + i];
                numer = numer * 256 + b;
            }
            return numer;
        }
        /// <summary>
        /// Same big-endian read, with fixed cases for one to eight bytes. For five to eight bytes
        /// only the last four form the result, and when the bytes tested in that case are all 0xFF
        /// it returns -1. Any other c returns 0.
        /// </summary>
        public static int GetIntByteA(byte[] d, int p, int c)
        {
            // Lay gia tri so nguyen trong byte d vi tri p so byte la c
            switch (c)
            {
                case 1:return d[p];
                case 2: return (d[p]<<8)+d[p+1] ;
                case 3: return d[p] * 65536 + d[p + 1] * 256 + d[p+2];
                case 4: return d[p] * 16777216+ d[p + 1] * 65536+ d[p + 2]*256 + d[p + 3] ;
                case 5:
                    if (d[p] == 0xff && d[p + 1] == 0xff && d[p + 2] == 0xff && d[p + 3] == 0xff && d[p + 4] == 0xff) return -1;
                    return d[p + 1] * 16777216 + d[p + 2] * 65536 + d[p + 3] * 256 + d[p + 4] ;
                case 6:
                    if (d[p] == 0xff && d[p+1] == 0xff && d[p + 2] == 0xff && d[p + 3] == 0xff && d[p + 4] == 0xff && d[p + 5] == 0xff) return -1;
                    return d[p + 2] * 16777216 + d[p + 3] * 65536 + d[p + 4] * 256 + d[p + 5] ;
                case 7:
                    if (d[p] == 0xff && d[p + 1] == 0xff && d[p + 2] == 0xff && d[p + 3] == 0xff && d[p + 4] == 0xff && d[p + 6] == 0xff) return -1;
                    return d[p + 3] * 16777216 + d[p + 4] * 65536 + d[p + 5] * 256 + d[p + 6] ;
                case 8:
                    if (d[p] == 0xff && d[p + 1] == 0xff && d[p + 2] == 0xff && d[p + 3] == 0xff && d[p + 4] == 0xff && d[p + 7] == 0xff) return -1;
                    return d[p + 4] * 16777216 + d[p + 5] * 65536 + d[p + 6] * 256 + d[p + 7];
                default: return 0;
            }
        }
        /// <summary>
        /// Like GetIntByteA, except that the -1 result needs a first byte equal to 1 followed by
        /// 0xFF at the tested positions.
        /// </summary>
        public static int GetIntByte1(byte[] d, int p, int c)
        {
            switch (c)
            {
                case 1:return d[p];
                case 2: return d[p] * 256 + d[p + 1] ;
                case 3: return d[p] * 65536 + d[p + 1] * 256 + d[p + 2] ;
                case 4: return d[p] * 16777216 + d[p + 1] * 65536 + d[p + 2] * 256 + d[p + 3] ;
                case 5:
                    if (d[p] == 1 && d[p + 1] == 0xff && d[p + 2] == 0xff && d[p + 3] == 0xff && d[p + 4] == 0xff) return -1;
                    return d[p + 1] * 16777216 + d[p + 2] * 65536 + d[p + 3] * 256 + d[p + 4];
                case 6:
                    if (d[p] == 1 && d[p + 1] == 0xff && d[p + 2] == 0xff && d[p + 3] == 0xff && d[p + 4] == 0xff && d[p + 5] == 0xff) return -1;
                    return d[p + 2] * 16777216 + d[p + 3] * 65536 + d[p + 4] * 256 + d[p + 5] ;
                case 7:
                    if (d[p] == 1 && d[p + 1] == 0xff && d[p + 2] == 0xff && d[p + 3] == 0xff && d[p + 4] == 0xff && d[p + 6] == 0xff) return -1;
                    return d[p + 3] * 16777216 + d[p + 4] * 65536 + d[p + 5] * 256 + d[p + 6] ;
                case 8:
                    if (d[p] == 1 && d[p + 1] == 0xff && d[p + 2] == 0xff && d[p + 3] == 0xff && d[p + 4] == 0xff && d[p + 7] == 0xff) return -1;
                    return d[p + 4] * 16777216 + d[p + 5] * 65536 + d[p + 6] * 256 + d[p + 7] ;
                default: return 0 ;
            }
        }
        /// <summary>
        /// Returns the offset of the first Cluster ID, 0 when the EBML or Segment ID is not where
        /// expected, and -1 when decoding fails. Reads past the end of d also surface as exceptions
        /// caught below and give -1.
        /// </summary>
        public static int GoToCluster(byte[] d)
        {
            /*
            - EBML
            Type: 0x1A45DFA3
            Size: Size of the rest of the element
            - Segment
            Type: 0x18538067
            Size: Size of the rest of the element, or -1 (unknown size)
            -SeekHead (not required if "Cues" and "Cluster" are not used)
            Type: 0x114D9B74
            Size: Size of the rest of the element
            (You may have under this element: Segment Information, Track Informatio...)
            -Cluster
            Type: 0x1F43B675
            Size: Size of the rest of the element, or -1 (unknown size)
            Timecode: Absolute timestamp of the cluster
            (Other stuff depending on the specific task)
             */
            try
            {
                int p = 0;
                if (!Bytes.Equal(d, p, TagEBML)) return 0;
                p += TagEBML.Length;
                BlockA size = GetElementSize(d, p);
                // Skips the whole EBML header: its size field plus its declared payload.
                p += size.Offset + size.Length;
                if (!Bytes.Equal(d, p, TagSegment)) return 0;
                p += TagSegment.Length;
                // GetSize
                BlockA size1 = GetElementSize(d, p);
                // Only the Segment's size field is skipped, so p lands on the Segment's first
                // child; the Segment's size value itself is not used.
                p += size1.Offset;
                // Steps over sibling elements until the Cluster ID appears. There is no
                // end-of-array check, so an absent Cluster ends in an exception and the -1 result.
                while (!Bytes.Equal(d,p,TagCluster))
                {
                    if (Bytes.Equal(d, p, TagVoid))
                    {
                        // Void has a one-byte ID.
                        p += TagVoid.Length ;
                    }
                    else
                    {
                        // Every other element is stepped over as if its ID were four bytes long,
                        // the width of TagCluster.
                        p += TagCluster.Length ;
                    }
                    var s2 = GetElementSize(d, p);
                    // A negative size would move p backwards, so it is rejected as a format error.
                    if (s2.Length < 0)
                    {
                        throw new FormatException("Invalid element size at " + p);
                    }
                    p += s2.Offset + s2.Length;
                }
                return p;
            }
            catch
            {
                Console.WriteLine("Sai GetEBMLHeader");
                return -1;
            }
        }
        /// <summary>
        /// Reads the Cluster header at position, skipping its four-byte ID. It records the declared
        /// payload size, the payload start in A, an optional Timecode child, and in A3 the offset
        /// of a SimpleBlock right after the Timecode. A3 stays 0 when there is no Timecode or 0xA3
        /// does not follow it, and callers read that as no blocks to walk.
        /// </summary>
        public static Cluster GetCluster(byte[] d, int position)
        {
            /* CLuster id=0x1F43B675 và Size (là -1 => Hết file
             A) CLuster
                <Timecode>: Absolute timestamp of the cluster
                SilenceTrack (important as there can be problems with silence audio chunks)
                SimpleBlock (the most important element)
                BlockGroup (less important than SimpleBlock)
            B) SimpleBlock
                <Track Number>: Track number of the frame in the SimpleBlock (1 - 7F)
                <Timecode>: Timecode of the data (relative to the cluster's absolute timestamp)
             * 2 byte
                Lacing: 0 - Unsupported
                1 - Xiph 
                3 - EBML
                2 - Fixed
             */
            int p1 = position + 4;
            Cluster cs = new Cluster();
            var size = GetElementSize(d, p1);
            cs.Length = size.Length;
            p1 += size.Offset;
            cs.A = p1;
            // 0xE7 is the one-byte Timecode ID.
            if (d[p1] == (byte)0xE7)
            {
                // have time code
                // read
                p1++;
                var size1 = GetElementSize(d, p1);
                // Moves a single byte past the size field, so the Timecode value lines up only
                // when that field is one byte, such as 0x81 for a one-byte value.
                p1++;
                cs.TimeCode = GetIntByte(d, p1, size1.Length);
                p1 += size1.Length;
                if (d[p1] == (byte)0xA3)
                {
                    cs.A3 = p1;
                }
                
            }
            
            if (size.Length != -1)
            {
                // Next is the first byte after the cluster. Example: a cluster at 1000 with size
                // field 0x41 0xF4 (500) gives 1000 + 4 + 2 + 500 = 1506.
                cs.Next = position + TagCluster.Length + size.Offset + size.Length;
                // A sum not greater than position comes from a negative size or int overflow, and
                // is rejected.
                if (cs.Next <= position)
                {
                    throw new FormatException("Invalid cluster size at " + position);
                }
            }
            else
            {
                // An unknown size (-1) runs to the end of the array.
                cs.Next = d.Length;
            }
            return cs;
        }
        /// <summary>
        /// Reads the header of a SimpleBlock whose ID is the single byte 0xA3: payload size, track
        /// number as a variable-length integer, a 16-bit timecode and the flags byte. The timecode
        /// is read unsigned, so 0xFFFF gives 65535, not -1.
        /// </summary>
        public static SimpleBlock GetSimpleBlock(byte[] d, int position)
        {
            int p1 = position+1;
            SimpleBlock Sp = new SimpleBlock();
            var size=GetElementSize(d,p1);
            Sp.Length = size.Length;
            p1 += size.Offset;
            var track = GetElementSize(d, p1);
            Sp.Track = track.Length;
            p1 += track.Offset;
            Sp.TimeCode = GetIntByte(d, p1, 2);
            p1 += 2;
            Sp.Flags =d[p1];
            // Example: a block at 2000 with size field 0x43 0xE8 (1000) gives Next = 2000 + 1 + 2
            // + 1000 = 3003.
            Sp.Next = position + 1 + size.Offset + size.Length;
            if (Sp.Next <= position)
            {
                throw new FormatException("Invalid block size at " + position);
            }
            return Sp;
        }
        /// <summary>
        /// Prints ten bytes from p as hex, or a message when fewer than ten bytes remain.
        /// </summary>
        public static void Show(byte[] d, int p)
        {
            int Length = 10;
            if (p+Length>d.Length)
            {
                Console.WriteLine("Position error" + p);
                return;
            }
            Console.WriteLine(F.ToHex(Bytes.SubBytes(d, p, Length), 4));
        }
        /// <summary>
        /// Walks the file from offset 0 and returns Cluster and SimpleBlock objects in file order,
        /// each with its Position set. On an error it prints a message and returns what it has
        /// collected.
        /// </summary>
        public static List<object> Info(byte[] d)
        {
            List<object> S = new List<object>();
            int p = 0;
            if (Bytes.Equal(d, p, TagEBML))
            {
                p = GoToCluster(d);
            }
            int n = 0;
            // Both 0 (missing tags or no EBML header) and -1 (decoding failure) from GoToCluster
            // go to the Header error branch.
            if (p > 0)
            {
                if (Bytes.Equal(d, p, TagCluster))
                {
                    var Cluster = GetCluster(d, p);
                    Cluster.Position = p;
                    Cluster.Index = n;
                    n++;
                    S.Add(Cluster);
                    // Xu ly ket thuc cluster
                    try
                    {
                        // The outer loop handles one cluster per pass, and the inner loop follows
                        // each block's Next through that cluster.
                        while (p<d.Length-4)
                        {
                            if (Cluster.A3>0)
                            {
                                p = Cluster.A3;
                                var Simple = GetSimpleBlock(d, p);
                                Simple.Position = p;
                                S.Add(Simple);
                                while (p<Cluster.Next)
                                {
                                    // When a block ends within six bytes of the array end, the
                                    // walk stops. CalLength then counts the payload bytes walked
                                    // from A, and any leftover bytes are printed.
                                    p = Simple.Next;
                                    // p trong cluster hien tai
                                    if (p>=d.Length-6)
                                    {
                                        // da het du lieu
                                        int Du = d.Length-p;
                                        Cluster.CalLength = p - Cluster.A;
                                        if (Du>0)
                                        {
                                            Console.WriteLine("Du:" + Du);
                                            Show(d, d.Length-10);
                                        }
                                        return S;
                                    }
                                    
                                    // A following 0xA3 starts another block in the same cluster.
                                    if (d[p]==(byte)0xA3)
                                    {
                                        Simple = GetSimpleBlock(d, p);
                                        Simple.Position = p;
                                        S.Add(Simple);
                                        continue;
                                    }
                                    // la chi muc cua Cluster
                                    if (Bytes.Equal(d,p,TagCluster))
                                    {
                                        // Reaching a Cluster ID closes this cluster where its
                                        // blocks actually ended. CalLength records the walked
                                        // payload length, and Next is replaced by p, which matters
                                        // for unknown-size clusters whose declared Next is the
                                        // array end.
                                        Cluster.CalLength = p - Cluster.A;
                                        Cluster.Next = p;
                                        break;
                                    }
                                    else
                                    {
                                        // Any other byte is reported and then still parsed as a
                                        // block with a one-byte ID, so the walk can go on.
                                        Console.WriteLine("Sai:");
                                    }
                                    Simple = GetSimpleBlock(d, p);
                                    Simple.Position = p;
                                    S.Add(Simple);
                                }
                            }
                            // Clusters with no A3 jump straight to their declared Next.
                            p = Cluster.Next;
                            // Fewer than twelve bytes left cannot hold another cluster header, so
                            // the list is returned.
                            if (p>=d.Length-12)
                            {
                                return S;
                            }
                            Cluster = GetCluster(d, p);
                            Cluster.Position = p;
                            Cluster.Index = n;
                            n++;
                            S.Add(Cluster);
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from reading past the end or from the size checks stop the
                        // walk, but the list built so far is still returned.
                        Console.WriteLine( ex.Message);
                    }
                }
                else
                {
                    Console.WriteLine("Cluster 0 error");
                }
            }
            else
            {
                Console.WriteLine("Header error");
            }
            return S;
        }
        /// <summary>
        /// Given p at a Cluster ID, walks its blocks and returns where the next Cluster starts. It
        /// returns -1 when p is not at a Cluster, when a block ends within six bytes of the end, or
        /// when a block is followed by anything other than a block or a Cluster. With no A3, or
        /// once the walk passes the declared end, the declared Next is returned.
        /// </summary>
        public static int NextCluster(byte[] d, int p)
        {
            if (Bytes.Equal(d, p, TagCluster))
            {
                var Cluster = GetCluster(d, p);
                int next = Cluster.Next;
                if (Cluster.A3 > 0)
                {
                    p = Cluster.A3;
                    var Simple = GetSimpleBlock(d, p);
                    while (p < next)
                    {
                        if (d[p] == (byte)0xA3)
                        {
                            p = Simple.Next;
                            // p trong cluster hien tai
                            if (p >= d.Length - 6)
                            {
                                // da het du lieu
                                int Du = d.Length - p;
                                Console.WriteLine("Du:" + Du);
                                return -1;
                            }

                            if (d[p] == (byte)0xA3)
                            {
                                Simple = GetSimpleBlock(d, p);
                                continue;
                            }
                            // la chi muc cua Cluster
                            if (Bytes.Equal(d, p, TagCluster))
                            {
                                Cluster.Next = p;
                                break;
                            }
                            else
                            {
                                return -1;
                            }

                        }
                    }
                }
                return Cluster.Next;
            }
            return -1;
        }
        /// <summary>
        /// Finds the offset of the next Cluster from p, which may sit at a block (0xA3) or at a
        /// Cluster ID. Unlike NextCluster, a block ending within six bytes of the end returns that
        /// end offset instead of -1.
        /// </summary>
        public static int NextBreak(byte[] d, int p)
        {
            // A -1, the failure value of this method and NextCluster, is read as offset 0.
            if (p == -1) p = 0;
            if (d[p] == (byte)0xA3)
            {
                int Length = d.Length;

                var Simple = GetSimpleBlock(d, p);
                while (p < Length)
                {
                    p = Simple.Next;
                    // p trong cluster hien tai
                    if (p >= d.Length - 6)
                    {
                        // da het du lieu
                        int Du = d.Length - p;
                        Console.WriteLine("Du:" + Du);

                        return p;
                    }
                    if (d[p] != (byte)0xA3)
                    {
                        // la chi muc cua Cluster
                        if (Bytes.Equal(d, p, TagCluster))
                        {

                            return p;
                        }
                        else
                        {
                            return -1;
                        }

                    }
                    else
                    {
                        Simple = GetSimpleBlock(d, p);

                    }



                }
                return -1;
            }
            else
            {
                // From a Cluster ID the walk matches NextCluster, except for the near-end result.
                if (Bytes.Equal(d, p, TagCluster))
                {

                    var Cluster = GetCluster(d, p);
                    int next = Cluster.Next;
                    if (Cluster.A3 > 0)
                    {
                        p = Cluster.A3;
                        var Simple = GetSimpleBlock(d, p);
                        while (p < next)
                        {
                            if (d[p] == (byte)0xA3)
                            {
                                p = Simple.Next;
                                // p trong cluster hien tai
                                if (p >= d.Length - 6)
                                {
                                    // da het du lieu
                                    int Du = d.Length - p;
                                    Console.WriteLine("Du:" + Du);
                                    return p;
                                }

                                if (d[p] != (byte)0xA3)
                                {
                                    // la chi muc cua Cluster
                                    if (Bytes.Equal(d, p, TagCluster))
                                    {
                                        Cluster.Next = p;
                                        return p;
                                    }
                                    else
                                    {
                                        return -1;
                                    }

                                }
                                else
                                {
                                    Simple = GetSimpleBlock(d, p);

                                }

                            }
                        }
                    }
                    return Cluster.Next;
                }
                return -1;
            }
        }
        /// <summary>
        /// Element IDs as they appear in the file, marker bits included: EBML header, Segment,
        /// Cluster and the one-byte Void.
        /// </summary>
        public static byte[] TagEBML = { 0x1A, 0x45, 0xDF, 0xA3 };
        public static byte[] TagSegment = { 0x18, 0x53, 0x80, 0x67 };
        public static byte[] TagCluster = { 0x1F, 0x43, 0xB6, 0x75 };
        public static byte[] TagVoid = { 0xEC };
    }
    /// <summary>
    /// Header data for one cluster, filled by GetCluster and Info. A, A3, Next and Position are
    /// byte offsets into the array.
    /// </summary>
    public class Cluster
    {
        public int Position;
        /// <summary>
        /// Declared payload size, or -1 when the size field is all ones.
        /// </summary>
        public int Length = -1;
        /// <summary>
        /// Payload bytes actually walked by Info, or -1 until Info sets it.
        /// </summary>
        public int CalLength = -1;
        public int TimeCode;
        /// <summary>
        /// Offset of the first payload byte, right after the size field.
        /// </summary>
        public int A;
        /// <summary>
        /// Offset of the SimpleBlock that follows the Timecode, or 0 if none was found there.
        /// </summary>
        public int A3;
        /// <summary>
        /// Offset just past the cluster. Info may replace it with the place where the next Cluster
        /// ID was found.
        /// </summary>
        public int Next;
        /// <summary>
        /// Order number of the cluster in Info's walk, starting at 0.
        /// </summary>
        public int Index;
    }
    /// <summary>
    /// Header of one block as read by GetSimpleBlock.
    /// </summary>
    public class SimpleBlock
    {
        public int Position;
        public int Length;
        public int Track;
        /// <summary>
        /// Relative timecode, two bytes read unsigned.
        /// </summary>
        public int TimeCode;
        public byte Flags;
        /// <summary>
        /// Offset of the byte right after the block's payload.
        /// </summary>
        public int Next;
    }
    /// <summary>
    /// Result of GetElementSize: Offset is how many bytes the size field occupies, and Length is
    /// its decoded value.
    /// </summary>
    public class BlockA
    {
        public int Offset;
        public int Length;
        public BlockA(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }
    }
    

}
