/*
 * Maps named fields of a binary file from a text description. Read turns each line of name, type
 * and optional length into a Block, and attaches dash-prefixed lines to the latest top-level
 * block. Cal then walks the blocks depth first, parent before children, reading each one from the
 * stream in sequence. The description must therefore list fields in file order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Calnodex.Data
{
    /// <summary>
    /// MOC3的数据块他信
    /// </summary>
    public class BlockMeta
    {
        public List<Block> Blocks = new List<Block>();


        public void Read(string content)
        {
            string ss = content.Trim();
            string line= "";
            // Lines are trimmed, so CRLF text also works; fields must be separated by single
            // spaces.
            foreach (string s in ss.Split('\n'))
            {
                line = s.Trim();
                string[] e = line.Split(' ');
                Block b = new Block();
                if (e.Length >= 2)
                {
                    b.Name = e[0];
                    b.DataType = e[1];
                }
                if (e.Length == 3)
                {
                    b.DataLength = int.Parse(e[2]);
                }

                //判断子节点
                if (b.Name.StartsWith("-"))
                {
                    //保护父节点
                    if (Blocks.Count > 0)
                    {
                        // Only one dash is removed and children attach only to top-level blocks,
                        // so the description nests one level deep. A dash line before any
                        // top-level block is dropped.
                        b.Name = b.Name.Substring(1);
                        Blocks[Blocks.Count - 1].Childs.Add(b);
                    }
                }
                else
                {
                    Blocks.Add(b);
                }
            }
        }

        //计算数据结构
        public void Cal(Stream s) { 
            for(int i=0;i<Blocks.Count;i++){
                CalBlock(s,Blocks[i]);
            }
        }


        public void CalBlock(Stream s, Block b)
        {

            Da(s, b);

            if (b.Childs.Count > 0)
            {
                for (int i = 0; i < b.Childs.Count; i++)
                {
                    CalBlock(s, b.Childs[i]);
                }

            }

        }

        public void Da(Stream s, Block b)
        {
            // Unknown types leave the block unchanged and consume nothing from the stream.
            switch (b.DataType)
            {
                    
                    //读长度值
                case "char":
                {
                    b.Position = (int)s.Position;
                    b.DataValue = Encoding.ASCII.GetString(ReadBytes(s, b.DataLength));
                    b.Length = b.DataLength;

                }break;
                case "int":
                    {
                        b.Position = (int)s.Position;
                        b.Length = 4;
                        // BitConverter uses machine byte order, which is little-endian on the
                        // usual Windows platforms.
                        b.DataValue=BitConverter.ToInt32(ReadBytes(s,4),0).ToString();
                    } 
                    break;
                    case "short":
                    {
                        b.Position = (int)s.Position;
                        b.Length = 2;
                        b.DataValue = BitConverter.ToInt16(ReadBytes(s, 2), 0).ToString();

                    } 
                    break;
                 case "keylength":
                    {
                        b.Position=(int)s.Position;
                        // Reads DataLength bytes of key text, then a 4-byte count; Length becomes
                        // the count plus the key length. A count of -1 returns with Length unset,
                        // after both reads have already advanced the stream.
                        b.DataValue = System.Text.Encoding.ASCII.GetString(ReadBytes(s, b.DataLength));
                        int count=BitConverter.ToInt32(ReadBytes(s,4),0);
                        if (count == -1) return;
                        //计算数据长度
                        b.Length = count + b.DataLength;


                    }
                    break;
                    case "metadata":
                    {
                        b.Position = (int)s.Position;
                        //查找长度
                        int i = s.ReadByte();
                        if (i == -1) return;
                        // One byte is read and set aside, and the next three form a little-endian
                        // length. The added 4 covers those four header bytes.
                        b.Length=this.NumberRightToLeft(ReadBytes(s,3))+4;
                    }
                    break;
            }
        }

        public byte[] ReadBytes(Stream s, int length)
        {
            byte[] data;
            data = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int n = s.Read(data, offset, length - offset);
                if (n <= 0) throw new EndOfStreamException();
                offset += n;
            }
            return data;
        }

        public string Show()
        {
            string re = "";
            for (int i = 0; i < Blocks.Count; i++)
            {
                // Each top-level block is followed by its children, one per line, joined with
                // CRLF.
                re += ShowBlock(Blocks[i]) + "\r\n";
            }
            return re.TrimEnd();
        }

        public string ShowBlock(Block b)
        {
            string re = b.ToString();
            if (b.Childs.Count > 0)
            {
                for (int i = 0; i < b.Childs.Count; i++)
                {
                    re += "\r\n" + ShowBlock(b.Childs[i]);
                }
            }
            return re;
        }

        /// <summary>
        /// 从右向左 转换成数字
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public int NumberRightToLeft(byte[] b)
        {
            int re = 0;
            for (int i = b.Length-1; i >=0 ; i--)
            {
                // The last byte is the most significant. For {0x10, 0x02, 0x00} the steps are
                // 0*256+0, then 0*256+2, then 2*256+16 = 528.
                re = re * 256 + b[i];
            }
            return re;
        }
  


    }
}
