/*
 * Relays a live WebM stream: one client pushes chunks, which are split and stored as an ordered
 * list of byte blocks, and readers are served from that list. Each block's cluster timecode is
 * kept in _TimeCode (-1 for non-cluster blocks), and the index and timecode of the latest cluster
 * in ki and kc. Get sends the first block as the header, then blocks from the latest cluster
 * onward, with cluster timecodes shifted down so playback starts near zero. Last records when data
 * last arrived. More than 10 seconds without data clears the buffer on the next push, and makes
 * Get serve the stored recording as one finite file.
 */
using System;
namespace Calnodex.Net
{
    public class StreamWebm
    {
        public string Key = "";
        /// <summary>
        /// A chunk too short to process alone is kept in sdata with fdata set, then prepended to
        /// the next pushed chunk.
        /// </summary>
        byte[] sdata;
        bool fdata;
        System.Collections.Generic.List<byte[]> _Buffer = new System.Collections.Generic.List<byte[]>();
        System.Collections.Generic.List<int> _TimeCode = new System.Collections.Generic.List<int>();
        public DateTime Last = DateTime.Now;
        /// <summary>
        /// Set to a random value when a Firefox header is stored; Get only logs it.
        /// </summary>
        int t0;
        public int Count
        {
            get { return _Buffer.Count; }
        }
        /// <summary>
        /// ki is the _Buffer index of the most recent cluster block and kc its timecode. Get polls
        /// kc to notice a new cluster.
        /// </summary>
        int ki = 0;
        int kc = 0;
        bool isChrome = false;
        /// <summary>
        /// When 1, Dump fills in the sizes of clusters reported with Length -1. Clear sets it back
        /// to 0.
        /// </summary>
        int dumpMode;
        void AddCluster(byte[] d)
        {

            // A block counts as a cluster only if it has more than 4 bytes and starts with the
            // cluster tag.
            if (d.Length > 4 && Bytes.Equal(d, 0, Matroska.TagCluster))
            {
                ki = _TimeCode.Count;
                kc = GetClusterTimeStamp(d, 0);
                _TimeCode.Add(kc);
            }
            else
                _TimeCode.Add(-1);
            _Buffer.Add(d);
            Console.WriteLine("Buffer:" + _Buffer.Count + " size: " + _Buffer[_Buffer.Count - 1].Length + " time:" + _TimeCode[_TimeCode.Count - 1]);

        }

        public virtual void Push(ConThread sender, Webmo request, System.Byte[] data)
        {
            // The lock covers the whole if/else, so a push does not interleave with Get's locked
            // snapshots of the buffer.
            lock (_Buffer)
            if (request.GetUserAgent() == "Chrome")
            {
                // Only an exact "Chrome" user agent takes this path. isChrome then steers how Get
                // starts playback.
                PushChrome(data);
                isChrome = true;
            }
            else
            {
                PushFireFox(data);
                isChrome = false;
            }
        }
        void PushChrome(System.Byte[] data)
        {
            // A pause of more than 10 seconds since the last stored data starts a new recording.
            if (Last.AddSeconds(10) < DateTime.Now)
            {
                Clear();
                Last = DateTime.Now;
                Console.WriteLine("Clear buffer");
            }
            if (Check(data))
            {
                if (fdata && sdata != null)
                {
                    data = Bytes.AddBytes(sdata, data);
                    fdata = false;
                    sdata = null;
                }
                // After any held bytes are joined, a chunk of 3 to 10 bytes is held back without
                // its final two bytes instead of being parsed.
                if (data.Length <= 10 && data.Length > 2)
                {
                    sdata = Bytes.SubBytes(data, 0, data.Length - 2);
                    fdata = true;
                    return;
                }
                // The final two bytes of every chunk are dropped before parsing.
                var cutdata = Bytes.SubBytes(data, 0, data.Length - 2);
                int ip = 0, nn = 0;



                if (cutdata.Length > 4)
                {
                    if (Bytes.Equal(cutdata, 0, NetData.TagEBML))
                    {
                        // A chunk starting with the EBML header begins a new stream. Everything
                        // before the first cluster becomes block 0, and the remainder becomes a
                        // second block when NextBreak finds more.
                        nn = Matroska.GoToCluster(cutdata);
                        Clear();
                        AddCluster(Bytes.SubBytes(cutdata, 0, nn));
                        ip = nn;
                        nn = Matroska.NextBreak(cutdata, ip);
                        if (nn > ip)
                            AddCluster(Bytes.SubBytes(cutdata, ip));
                        Last = DateTime.Now;
                    }
                    else
                    {
                        nn = Matroska.NextBreak(cutdata, -1);
                        Console.WriteLine("p: " + ip + "  n: " + nn + "   du:" + (cutdata.Length - nn));
                        // The chunk is split at the reported break only when a cluster tag starts
                        // there, so a new cluster gets its own block and timecode. A break at the
                        // last byte, or one without the tag, keeps the chunk whole.
                        if (nn == cutdata.Length - 1)
                        {

                            AddCluster(cutdata);
                        }
                        else
                            if ((cutdata.Length - nn) > 4 && Bytes.Equal(cutdata, nn, Matroska.TagCluster))
                        {
                            AddCluster(Bytes.SubBytes(cutdata, 0, nn));
                            AddCluster(Bytes.SubBytes(cutdata, nn));
                        }
                        else
                            AddCluster(cutdata);
                        Last = DateTime.Now;


                    }

                }
                Last = DateTime.Now;

            }

        }

        void PushFireFox(System.Byte[] data)
        {
            if (Last.AddSeconds(10) < DateTime.Now)
            {
                Clear();
                Last = DateTime.Now;
                Console.WriteLine("Clear buffer");
            }
            if (Check(data))
            {
                if (fdata && sdata != null)
                {
                    data = Bytes.AddBytes(sdata, data);
                    fdata = false;
                    sdata = null;
                }
                if (data.Length <= 10 && data.Length > 2)
                {
                    sdata = Bytes.SubBytes(data, 0, data.Length - 2);
                    fdata = true;
                    return;
                }
                var cutdata = Bytes.SubBytes(data, 0, data.Length - 2);
                if (Bytes.Equal(cutdata, 0, Matroska.TagEBML))
                {
                    // A 313-byte EBML chunk is held and joined with the next chunk rather than
                    // parsed alone. The same happens to any chunk for which GetEBMLHeader returns
                    // null.
                    if (cutdata.Length == 313)
                    {
                        sdata = cutdata;
                        fdata = true;
                        return;
                    }
                    else
                    {
                        try
                        {

                            var header = NetData.GetEBMLHeader(cutdata);
                            if (header == null)
                            {
                                sdata = cutdata;
                                Console.WriteLine("header length:" + cutdata.Length);
                                fdata = true;
                                return;
                            }
                            else
                            {
                                // The header is stored only into an empty buffer, so a repeated
                                // header does not add a second header block.
                                if (_Buffer.Count == 0)
                                    AddCluster(header);
                                int p = header.Length;
                                // Walks the clusters NetData.Cluster finds from the end of the
                                // header, storing each as a block. It stops at a zero-length
                                // result or the end of the chunk.
                                for (Webmp wd = NetData.Cluster(cutdata, p); wd.Length > 0 && p < cutdata.Length; p += wd.Length, wd = NetData.Cluster(cutdata, p))
                                {
                                    AddCluster(Bytes.SubBytes(cutdata, wd.Start, wd.Length));
                                }
                                Last = DateTime.Now;
                                t0 = F.Random();
                                return;
                            }
                        }
                        catch (Exception ez)
                        {
                            Console.WriteLine(ez.Message);

                        }

                    }


                }
                // A chunk starting with a cluster tag is split into clusters from offset 0 in the
                // same way.
                if (Bytes.Equal(cutdata, 0, NetData.TagCluster))
                {
                    int p = 0;
                    for (Webmp wd = NetData.Cluster(cutdata, p); wd.Length > 0 && p < cutdata.Length; p += wd.Length, wd = NetData.Cluster(cutdata, p))
                    {
                        AddCluster(Bytes.SubBytes(cutdata, wd.Start, wd.Length));
                    }
                    Last = DateTime.Now;

                }

            }


        }

        /// <summary>
        /// Hook for subclasses to reject pushed chunks. The base class accepts every chunk.
        /// </summary>
        public virtual bool Check(byte[] data)
        {
            return true;
        }
        public virtual void Get(ConThread sender, Webmo request)
        {
            // No data for over 10 seconds means the source has stopped. The whole buffer is then
            // sent as one file with its real length, after Dump fills in the cluster sizes.
            if (Last.AddSeconds(10) < DateTime.Now)
            {
                Console.WriteLine("Get Stream Full" + _Buffer.Count);
                dumpMode = 1;
                byte[] db;
                lock (_Buffer)
                    db = Dump();
                sender.Send(NetData.DataOnWebWithTypeSize(db, "stream.webm", db.Length));
            }
            else
            {
                Console.WriteLine("Get Stream at " + _Buffer.Count);
                int i, kt;
                byte[] b0, bi;
                lock (_Buffer)
                {
                    if (_Buffer.Count == 0)
                    {
                        sender.Handler.Disconnect(false);
                        return;
                    }
                    // Takes the latest cluster position and timecode, the header block and that
                    // cluster together under the lock, then sends them outside it.
                    i = ki;
                    kt = kc;
                    b0 = _Buffer[0];
                    bi = _Buffer[i];
                }
                var dt = t0;
                // The header goes out with a declared size of 100000000 bytes, so the response
                // stays open for the blocks that follow.
                sender.Send(NetData.DataOnWebWithTypeSize(b0, "stream.webm", 100000000));
                byte[] c = new byte[bi.Length];
                bool sendNow = false;

                // For Chrome, the latest cluster is cut after the SimpleBlock that is third in its
                // parsed list, the number at offset 8 is set to c.Length - 8, and the timecode is
                // rebased. The code then waits for a new cluster and continues from it.
                if (isChrome)
                {
                    bi.CopyTo(c, 0);
                    var list = Matroska.Info(c);

                    if (list.Count > 3)
                    {
                        if (list[2] is SimpleBlock)
                        { 
                            var simap = (SimpleBlock)list[2];
                            if (simap.Next < c.Length)
                            {
                                c = Bytes.SubBytes(c, 0, simap.Next);
                                Matroska.ModNumber(c, 8, c.Length - 8);
                                ModClusterTimeStamp(c, 0, kt);
                                sender.Send(c);
                                }
                        }
                    }
                  
                    while (sender.IsConnected())
                    {
                        System.Threading.Thread.Sleep(100);
                        // Waiting ends with a disconnect if no data has arrived for 3 seconds.
                        if (Last.AddMilliseconds(3000) < DateTime.Now)
                        {
                            sender.Handler.Disconnect(false);
                            Console.WriteLine("Out Stream");
                            return;
                        }
                        if (kt != kc)
                        {
                            lock (_Buffer) { kt = kc; i = ki; }
                            break;
                        }
                        
                        
                    }
                    sendNow = true;

                }
                else
                {
                    // Other browsers get the latest cluster at once with its timecode rebased, and
                    // reading continues with the block after it.
                    c = new byte[bi.Length];
                    bi.CopyTo(c, 0);
                    ModClusterTimeStamp(c, 0, kt);
                    sender.Send(c);
                    Console.WriteLine("fifox buffer i:" + i + "k:" + GetClusterTimeStamp(c,0) +  "  t:" + dt + "buffer len:" + _Buffer.Count);
                    i++;
                }

                // Polls every 100 ms and sends each block from i onward. sendNow lets the first
                // pass after the Chrome wait run without sleeping.
                while (sendNow || sender.IsConnected())
                {
                    if (!sendNow)
                    {
                        System.Threading.Thread.Sleep(100);
                        if (Last.AddMilliseconds(3000) < DateTime.Now)
                        {
                            sender.Handler.Disconnect(false);
                            Console.WriteLine("Out Stream");
                            return;
                        }
                    }
                    sendNow = false;
                    while (i < _Buffer.Count)
                    {

                        byte[] b;
                        int tc;
                        lock (_Buffer)
                        {
                            // The count is checked again under the lock because Clear may have
                            // emptied the buffer since the loop condition was read.
                            if (i >= _Buffer.Count)
                                break;
                            b = _Buffer[i];
                            tc = _TimeCode[i];
                        }
                        // Blocks with a timecode above 0 are copied before rebasing, so the stored
                        // block keeps its original timecode for other readers.
                        if (tc > 0)
                        {
                            c = new byte[b.Length];
                            b.CopyTo(c, 0);
                            ModClusterTimeStamp(c, 0, kt);
                            sender.Send(c);
                        }
                        else
                            sender.Send(b);

                        i++;
                    }
                }
            }
        }
        void ModClusterTimeStamp(byte[] dd, int p, int t)
        {
            // Skips the 4-byte cluster ID and the size field, expects the Timecode element 0xE7
            // right after, and reads its size. It then subtracts t in place from the big-endian
            // value of 1 to 3 bytes. For example, bytes 01 2C (300) with t = 250 become 00 32
            // (50); other widths are left unchanged.
            p += 4;
            var d = NetData.GetElementSize(dd, p);  //size
            p += d.Offset;
            if (dd[p] == 0xE7) //Timecode (1 byte)
            {
                p++;
                var e = NetData.GetElementSize(dd, p);
                p += e.Offset;
                int k = 0;
                switch (e.Length)
                {
                    case 1:
                    {
                        k = dd[p];
                        k -= t;
                        dd[p] = (byte)k;
                        break;
                    }
                    case 2:
                    {
                        k = dd[p] * 256 + dd[p + 1];
                        k -= t;
                        dd[p] = (byte)(k >> 8);
                        dd[p + 1] = (byte)(k);
                        break;
                    }
                    case 3:
                    {
                        k = dd[p] * 256 * 256 + dd[p + 1] * 256 + dd[p + 2];
                        k -= t;
                        dd[p] = (byte)(k >> 16);
                        dd[p + 1] = (byte)(k >> 8);
                        dd[p + 2] = (byte)(k);
                        break;
                    }
                }
            }
        }
        int GetClusterTimeStamp(byte[] dd, int p)
        {
            p += 4;
            var d = NetData.GetElementSize(dd, p);  //size
            p += d.Offset;
            if (dd[p] == 0xE7) //Timecode (1 byte)
            {
                p++;
                var e = NetData.GetElementSize(dd, p);
                p += e.Offset;
                // Returns 0 when no Timecode element follows the cluster header.
                return Matroska.GetIntByte(dd, p, e.Length);
             }
            return 0;
        }

        public byte[] DumpCheck()
        {
            dumpMode = 1;
            lock (_Buffer)
                return Dump();
        }
        /// <summary>
        /// Concatenates all blocks into one array. Get and DumpCheck call it while holding the lock
        /// on _Buffer.
        /// </summary>
        public byte[] Dump()
        {
            int a = 0;
            for (int i = 0; i < _Buffer.Count; i++)
                a += _Buffer[i].Length;
            var data = new byte[a];
            int p = 0;
            for (int i = 0; i < _Buffer.Count; i++)
            {
                var tmp = _Buffer[i];
                Buffer.BlockCopy(tmp, 0, data, p, tmp.Length);
                p += tmp.Length;
            }
            if (dumpMode == 1)
            {
                var list = Matroska.Info(data);
                for (int i = 0; i < list.Count; i++)
                {
                    object ob = list[i];
                    if (ob is Cluster)
                    {
                        var clu = (Cluster)ob;
                        // A cluster of unknown size (Length -1) gets the number 4 bytes past its
                        // start overwritten with the length Matroska.Info computed.
                        if (clu.Length == -1)
                            Matroska.ModNumber(data, clu.Position + 4, clu.CalLength);
                    }
                }
            }
            return data;
        }
        /// <summary>
        /// Resets the recording, including ki, so Get starts from block 0. Clearing fdata stops any
        /// held sdata from being joined to the next chunk.
        /// </summary>
        public void Clear()
        {
            dumpMode = 0;
           ki = 0; 
            _Buffer.Clear();
            _TimeCode.Clear();
            fdata = false;

        }

    }
}
