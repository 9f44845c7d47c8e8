/*
 * Decodes a short colour code into a square BGR byte buffer and turns it into a bitmap. Cal sets
 * the side length, allocates the buffer and precomputes byte offsets for the top row, left column
 * and diagonal. Decode paints a solid colour or a gradient using those offset tables, and ToImage
 * copies the buffer into a 24-bit bitmap. Cal must run before Decode, because the offset tables
 * start out all zero.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace Calnodex
{
    public class BlockColor
    {
        byte[] map = new byte[32 * 32 * 3];
        int w = 32;
        int h = 32;
        int byteOfColor = 3;
        /// <summary>
        /// Byte offsets of each pixel along the top row, down the left column, and along the main
        /// diagonal; filled by Cal.
        /// </summary>
        int[] ToRight=new int[32];
        int[] ToDown=new int[32];
        int[] ToRightDown=new int[32];

        /// <summary>
        /// The side length t sets both width and height, so all three offset tables hold t entries.
        /// </summary>
        public void Cal(int t)
        {
           
            w = t;
            h = t;

            //创建彩图
            map = new byte[w * h * byteOfColor];
            //初始化为不透明
            if (byteOfColor == 4)
            {
                for (int i = 0; i < map.Length;i++ )
                {
                    map[i] = 255;
                }
            }

            ToRight = new int[w];
            ToDown = new int[w];
            ToRightDown = new int[w];

            CalToRight();
            CalToDown();
            CalToRightDown();

       
   
        }
        /// <summary>
        /// Pixel i of the top row starts at i*3; with t = 4 this gives 0, 3, 6, 9.
        /// </summary>
        void CalToRight()
        {
            int p = 0;
            for (int i = 0; i < w; i++)
            {
                ToRight[i] = p;
                p += byteOfColor;
            }
        }

        /// <summary>
        /// Row i of the left column starts at i*3*w; with w = 4 this gives 0, 12, 24, 36.
        /// </summary>
        void CalToDown()
        {
            int p = 0;
            for (int i = 0; i < h; i++)
            {
                ToDown[i] = p;
                p += byteOfColor*w;
            }
        }

        /// <summary>
        /// Diagonal pixel i is row i plus i columns; with w = 4 the offsets are 0, 15, 30, 45.
        /// </summary>
        void  CalToRightDown()
        {
            int p = 0;
            int k = 0;
            for (int i = 0; i < h; i++)
            {
                ToRightDown[i] = p+k*byteOfColor;
                p += byteOfColor * w;
                k++;
            }
        }

        int[][] p16 = new int[4][];
        int[][] p8 = new int[16][];




        //检测一个线段中的颜色，一边的颜色是否全部一致
        public bool Test32(int[] p)
        {
            // Returns true when every interior point of offset list p has each channel within the
            // range spanned by the two endpoints. For example, endpoints with blue 10 and 50 fail
            // on an interior blue of 60.
            int lp = p.Length - 1;

            byte b1= map[p[0]];
            byte b2 = map[p[lp]];
            byte g1 = map[p[0] + 1];
            byte g2 = map[p[lp] + 1];
            byte r1 = map[p[0] + 2];
            byte r2 = map[p[lp] + 2];

            byte b11 = Math.Max(b1, b2);
            byte b4 = Math.Min(b1, b2);

            byte g11 = Math.Max(g1, g2);
            byte g4 = Math.Min(g1, g2);

            byte r11 = Math.Max(r1, r2);
            byte r4 = Math.Min(r1, r2);


            for (int i = 1; i < lp; i++)
            {
                byte b = map[p[i]];
                byte g = map[p[i]+1];
                byte r = map[p[i]+2];

                if (b < b4 || b > b11) return false;
                if (g < g4 || g > g11) return false;
                if (r < r4 || r > r11) return false;
            }

            return true;

        }

        public void Decode(byte[] data)
        {
            // The first byte selects the pattern, and other values leave the buffer unchanged.
            // Solid uses bytes 1 to 3; gradients use bytes 1 to 6 as start and end colours.
            byte t = data[0];
            switch (t)
            {
                case 1: //纯色处理
                    {
                        Fill(map, data[1], data[2], data[3]);
                    }
                    break;
                case 2://右渐变
                    {
                        //横向渐变本色
                        Fill(map, ToRight, data[1], data[2], data[3], data[4], data[5],data[6]);
                        // The gradient is painted on the top row only, then copied into every
                        // lower row.
                        FillDown(map, ToRight);
                    }
                    break;
                case 3://下渐变
                    {
                        Fill(map, ToDown, data[1], data[2], data[3], data[4], data[5], data[6]);
                        // The gradient runs down the left column and is copied into every column
                        // to its right.
                        FillRight(map, ToDown);
                    }
                    break;
            }

      }


        public void Fill(byte[] m,byte b,byte g,byte r)
        {
            for (int i = 0; i < m.Length; )
            {
                m[i] = b;
                m[i + 1] = g;
                m[i + 2] = r;
                i += byteOfColor;
            }
        }

        public void Fill(byte[] m,int[] p,byte b, byte g, byte r)
        {
            int w = 0;
            for (int i = 0; i < p.Length; i++)
            {
                w = p[i];
                m[w] = b;
                m[w + 1] = g;
                m[w + 2] = r;

            }
        }

        public void Fill(byte[] m, int[] p, byte b1, byte g1, byte r1,byte b2, byte g2, byte r2)
        {
            int w = 0;

            // Each channel changes by this step at every point. With 32 points and blue going from
            // 0 to 31, the step is 1 and point i gets blue i.
            double db = (b2 - b1) / (double)(p.Length - 1);
            double dg = (g2 - g1) / (double)(p.Length - 1);
            double dr = (r2 - r1) / (double)(p.Length - 1);


            for (int i = 0; i < p.Length; i++)
            {
                w = p[i];
                m[w] = Convert.ToByte(b1+Math.Round((i*db)));
                m[w + 1] = Convert.ToByte(g1 + Math.Round((i * dg)));
                m[w + 2] = Convert.ToByte(r1 + Math.Round((i * dr)));

            }
        }

        /// <summary>
        /// Single-channel gradient, written only at channel offset t of each listed pixel.
        /// </summary>
        public void Fill(byte[] m, int[] p, byte d1, byte d2,int t)
        {
            double dd = (d2 - d1) / (double)(p.Length - 1);

            for(int i=0;i<p.Length;i++)
            {
                m[p[i]+t] = Convert.ToByte(d1+Math.Round(i*dd));
            }
        }

        public void FillDown(byte[] m, int[] p)
        {

            int w = p.Length;
            int hw = this.w * byteOfColor;

            int i2=hw;
            int j = 0;
            // The row count comes from the length of p; row i is written i*hw bytes below each
            // source pixel.
            for (int i = 1; i < w; i++)
            {
                for (int k = 0; k < p.Length; k++)
                {
                    j = p[k];
                    m[j + i2] = m[j];
                    m[j + i2 + 1] = m[j + 1];
                    m[j + i2 + 2] = m[j + 2];
                }
                i2 += hw;
            }

        }

        public void FillRight(byte[] m, int[] p)
        {

            int w = p.Length;
            int hw = byteOfColor;

            int j = 0;
            // Column i is written i*3 bytes to the right of each listed pixel, always copying from
            // the first column.
            for (int i = 1; i < w; i++)
            {
                for (int k = 0; k < p.Length; k++)
                {
                    j = p[k];
                    m[j + hw] = m[j];
                    m[j + hw + 1] = m[j + 1];
                    m[j + hw + 2] = m[j + 2];
                }
                hw += byteOfColor;
            }
        }


        public void Fill(int[] v, byte b, byte g, byte r)
        {
            int index = 0;
            for (int i = 0; i < v.Length; i++)
            {
                index = v[i];
                map[index] = b;
                map[index + 1] = g;
                map[index + 2] = r;
            }
        }

        public Image ToImage()
        {
            //创建BITMAP
            Bitmap bt = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            Rectangle r = new Rectangle(0, 0, w, h);
            BitmapData bd = bt.LockBits(
                r,
                ImageLockMode.ReadWrite,
                bt.PixelFormat
                );
            IntPtr iptr = bd.Scan0;
            int oi = bd.Stride * h;
           
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(map, y * w * byteOfColor, iptr + y * bd.Stride, w * byteOfColor);
            bt.UnlockBits(bd);
            return bt;

        }


    }
}
