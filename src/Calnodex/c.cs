/*
 * Profiles a record collection field by field, reads a RIFF-style chunk header and holds named
 * integer color values. Meta.Load asks Source for field names and, for each field, builds a
 * MetaObj with that field's sorted distinct values and a guessed type. Load must run before the
 * two Info overloads, which read Childs; Frequency and InfoField read Source directly. BaseR reads
 * the header of one chunk starting at FStart.
 */
namespace Calnodex
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;


    public class Meta
    {
		

        /// <summary>
        /// Filled only by Load, one entry per name in Names, in the same order.
        /// </summary>
        public List<MetaObj> Childs = new List<MetaObj>();
        public List<string> Names = new List<string>();
        public Objs Source = new Objs();

        public void Load()
        {
            // Clearing first lets Load be called again without duplicating entries.
            Childs.Clear();
            Names = Source.GetNames();
            foreach (var name in Names)
            {
                MetaObj t = new MetaObj();
                t.Name = name;
                t.Parent = this;

                // The values are sorted with F.Compare, the same ordering InfoField uses for its
                // keys.
                t.Distinct = Source.GetDistinctValues(-1, name);
                t.Distinct.Sort(delegate(object a, object b)
                {
                    return F.Compare(a,b);
                });

                // Nulls are skipped, so a field whose distinct values are all null, or that has
                // none, is still typed "number".
                bool n = true;
                foreach (var x in t.Distinct)
                {
                    if (x != null && (F.IsNumberType(x) == false))
                    {
                        n = false;
                        break;
                    }
                }
                if (n)
                {
                    t.Type = "number";
                }
                else {
                    bool n2 = true;
                    foreach (var x in t.Distinct)
                    {
                        if (x != null && (x is DateTime) == false)
                        {
                            n2 = false;
                            break;
                        }
                    }
                    if (n2)
                    {
                        t.Type = "date";
                    }
                }


                Childs.Add(t);

            }
        }


        /// <summary>
        /// Counts records per value of one field by scanning every record in Source. Nulls are
        /// counted under the string "null", so real "null" strings share that bucket. Keys compare
        /// as boxed objects, so an int 3 and a double 3.0 are counted separately. For example,
        /// values 3, null, 3 give {3:2, "null":1}.
        /// </summary>
        public Dictionary<object, int> Frequency(string name)
        {
            Dictionary<object, int> dd = new Dictionary<object, int>();
            for (int i = 0; i < Source.Count; i++)
            {
                Obj o = Source[i];
                object r = o.GetValue(name);
                if (r == null) r = "null";

                if (dd.ContainsKey(r))
                {
                    dd[r] = dd[r] + 1;
                }
                else {
                    dd.Add(r, 1);
                }

            }
            return dd;
        }


        /// <summary>
        /// For each field, reports the number of distinct values and the smallest and largest
        /// frequency. With {3:2, "null":1} this prints count = 2 min = 1 max = 2.
        /// </summary>
        public  string Info()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Count:" + Source.Count + "\r\n");

            int max = 0;
            int min = 0;
            int distinctCount = 0;
            foreach (var x in Childs)
            {
                // Load leaves Type unset for fields that are neither numeric nor date, and an
                // empty Type is printed as text.
                sb.Append(x.Name + " : " + (x.Type == ""?"text":x.Type));
                Dictionary<object, int> d = Frequency(x.Name);
                
                max = 0;
                // Starting min at the record count works because no frequency can exceed it. With
                // no records the loop does nothing, and min stays 0.
                min = Source.Count;
                distinctCount = d.Count;
                foreach (var de in d)
                {
                    max = Math.Max(max, de.Value);
                    min = Math.Min(min, de.Value);
                }
                
                sb.Append(" count = " + distinctCount + " min = " + min + " max = " + max );

                sb.Append("\r\n");
                
            }
            return sb.ToString();
        }

        public string Info(string search)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var x in Childs)
            {
                string r = x.ToString();
                // This is a culture-sensitive substring test on each MetaObj's string form.
                if (r.IndexOf(search) >= 0)
                {
                    sb.Append(r + "\r\n");
                }
            }
            return sb.ToString();
        }

        public string InfoField(string name)
        {
            StringBuilder sb = new StringBuilder();
            Dictionary<object, int> d = Frequency(name);
            List<object> keys = new List<object>();
            foreach (var de in d)
            {
                keys.Add(de.Key);
            }
            keys.Sort(delegate(object a, object b)
            {
                return F.Compare(a, b);
            });
            foreach (var k in keys)
            {
                // Null values reach here as the string "null", so ToString on each key does not
                // hit a null.
                sb.Append(k.ToString() + " count " + d[k] + "\r\n");
            }

            return sb.ToString();
        }
    }
}



namespace Calnodex.RIFF
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class BaseR
    {
        public string ID = "";
        public string Type = "";
        public bool Container = true;

        public List<BaseR> Childs =  new List<BaseR>();
        private BinaryReader br;

        public long FStart = 0;
        public long FEnd = 0;
        public uint Length = 0;

        /// <summary>
        /// Reads the 4-character ID and the 32-bit length at FStart. FEnd is set past the 8-byte
        /// header plus the length, so FStart 12 with Length 100 gives FEnd 120. A container also
        /// reads a 4-character Type, which is counted inside Length.
        /// </summary>
        public void ReadIDLength()
        {
            br.BaseStream.Seek(FStart, SeekOrigin.Begin);
            ID = new string(br.ReadChars(4));
            Length = br.ReadUInt32();
            FEnd = FStart + 8 + Length; 
            if (Container)
            {
                Type = new string(br.ReadChars(4));
            }
        }
    }

}




namespace Calnodex.QRCode.Codec.Util
{

    public struct Color_Fields
    {
        public static readonly int WHITE = unchecked((int)(0xFFFFFF));
        public static readonly int BLACK = 0;
        public static readonly int RED = 267946120;
        public static readonly int GREEN = 8978312;
        public static readonly int BLUE = 8947967;
        public static readonly int DARKGRAY = 4473924;
        public static readonly int LIGHTGRAY = 12303291;
        public static readonly int GRAY = 11184810;
        public static readonly int LIGHTBLUE = 12303359;
        public static readonly int LIGHTGREEN = 12320699;
        public static readonly int LIGHTRED = 16759739;
        public static readonly int ORANGE = 16777096;
    }

}
