/*
 * Renders a tree of DrawObj shapes onto a GDI+ Graphics and finds which one lies under a point.
 * Draw recurses depth-first: each object is drawn in its own coordinate space, clipped to its
 * rectangle or path, and then its children are drawn inside it, so a child's X and Y are offsets
 * from its parent. HitObj walks the same tree with the same offsets, checking the last child
 * first, so it returns the topmost and deepest object. DrawDemo builds a sample scene once, shifts
 * one container body on every call and stores the hovered object, which Draw outlines.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.IO;

namespace Calnodex.Draw
{
  public static class DrawOn
  {
    /// <summary>
    /// Frame counter that DrawDemo advances on each call to animate the container body.
    /// </summary>
    static int k = 0;
    public static int MouseX = 0;
    public static int MouseY = 0;
    public static DrawObj cha;
    public static DrawObj pointer;
    public static DrawObj hover;
    /// <summary>
    /// Object found under MouseX and MouseY by DrawDemo; Draw outlines it in violet.
    /// </summary>
    public static DrawObj hover1;
    public static DrawContainerObj ca;
    public static Font DefaultFont = new Font("Arial", 14);
    /// <summary>
    /// Folder address of DrawDemo's two web images, from CALNODEX_DEMO_IMAGES, else a web server
    /// on this machine; when nothing answers there the images stay blank.
    /// </summary>
    public static string DemoImages = Environment.GetEnvironmentVariable("CALNODEX_DEMO_IMAGES") ?? "http://127.0.0.1:8095/webp/gallery/";

    public static void Draw(Graphics g, DrawObj obj)//形状撑满
    {

      if(!obj.Visible)
        return;
      // Restoring this state at the end keeps this object's transform and clip out of its
      // siblings' drawing.
      GraphicsState gs = g.Save();
      obj.Validate();
      if(obj.Path == null)
      {
        RectangleF r1 = new RectangleF(obj.X, obj.Y, obj.Width, obj.Height);
        if(obj.Rotation != 0)//旋转
        {
          // Moves the origin to the centre, rotates about it, then shifts back by half the size,
          // so local (0,0) is the rotated top-left corner; no rectangle clip is set in this
          // branch.
          g.TranslateTransform(obj.X + obj.Width / 2, obj.Y + obj.Height / 2);
          g.RotateTransform(obj.Rotation);
          g.TranslateTransform(-obj.Width / 2, -obj.Height / 2);
        }
        else
        {
          // The clip is set before translating, so it is in parent coordinates, the same space as
          // X and Y.
          g.IntersectClip(r1);
          g.TranslateTransform(obj.X, obj.Y);
        }
        obj.Draw(g);
        foreach(DrawObj o in obj.Childs)
          Draw(g, o);
      }
      
      else//自定义形状
      {
        if(obj.Rotation != 0)//旋转
        {
          g.TranslateTransform(obj.X + obj.Width / 2, obj.Y + obj.Height / 2);
          g.RotateTransform(obj.Rotation);
          g.TranslateTransform(-obj.Width / 2, -obj.Height / 2);
        }
        else
          g.TranslateTransform(obj.X, obj.Y);
        // Path is in local coordinates, so it is clipped after the translation.
        using(Region rg = new Region(obj.Path))
          g.IntersectClip(rg);
        if(obj.BBack != null)
          g.FillPath(obj.BBack, obj.Path);
        obj.Draw(g);
        foreach(DrawObj o in obj.Childs)
          Draw(g, o);
        if(obj.BFront != null)//外围颜色
        {
          using(Pen p = new Pen(obj.BFront))
          {
            p.Width = obj.Thick;
            
            g.DrawPath(p, obj.Path);
          }
        }
      }
      
      if(obj.Equals(hover1))
      {
        using(Pen p = new Pen(Color.Violet))
        {
          p.Width = 1;
          // Inset by half the pen width so the 1-pixel outline stays inside the object's local
          // bounds.
          g.DrawRectangle(p, p.Width / 2, p.Width / 2, obj.Width - p.Width, obj.Height - p.Width);
        }
      }
      g.Restore(gs);
    }
    public static DrawObj HitObj(DrawObj obj, float x, float y)
    {
      // Both edges are inclusive and the unrotated rectangle is used; for example, a parent at
      // X=100 and a point at x=130 give local x=30 for its children.
      if (obj.X <= x && obj.X + obj.Width >= x && obj.Y <= y && obj.Y + obj.Height >= y)
      {
        if(obj.Childs.Count > 0)
        {
          float x1 = x - obj.X;
          float y1 = y - obj.Y;
          // Children are checked from last to first because later children are drawn on top.
          for(int i = obj.Childs.Count - 1; i >= 0; i--)
          {
            DrawObj rs = HitObj(obj.Childs[i], x1, y1);
            if(rs != null)
              return rs;
          }
        }
        return obj;
      }
      return null;
    }

    public static void DrawDemo(Graphics g)
    {
      if (cha == null)
      {
        
        cha = new DrawObj(100, 0, 500, 600, Color.Blue);
        pointer = new DrawObj(0, 0, 1, 1, Color.Red);
        new DrawObj(20, 30, 200, 250, Color.Red);
        new DrawObj(20 - F.Random(30), 20 - F.Random(30), 630, 350 + F.Random(300), Color.Orange);
        new DrawObj(20 - F.Random(30), 20 - F.Random(30), 60, 50, Color.Pink);
        new DrawObj(20 - F.Random(30), 20 - F.Random(30), 63, 50, Color.LightCoral);

        //文件
        ca = new DrawContainerObj(0, 0, 430, 400, Color.Yellow);
        DrawImageObj i1 = new DrawImageObj(0, 0, 80, DemoImages + "5.jpg");

        DrawImageObj i2 = new DrawImageObj(0, 0, 14, DemoImages + "1.jpg");

        DrawTextObj tx = new DrawTextObj(0, 100, "Hello World", Color.Cornsilk, 60);
        DrawTextBoxObj tx1 = new DrawTextBoxObj(F.Random(100), F.Random(30), 400, 50 + F.Random(30), F.Random().ToString() + "\r\n" + F.Random(88888).ToString(), Color.Red);
        
        DrawObj r = new DrawObj(0, 0, 400, 400, F.ToColor("#77ff0000"));
        DrawTextBoxObj tx2 = new DrawTextBoxObj(50, 50, 300, 300, "as", Color.Pink, 40);
        //文件
        ca.Body.Add(i1);//绘制背景
        ca.Validate();
        cha.Add(ca);
        //文字居中
        tx1.TextAlign = "center";

        tx2.Front = Color.Honeydew;
        tx2.Thick = 3;

        ca.Body.Add(tx);

        cha.Add(tx1);
        r.Add(tx2);
        r.Thick = 3;
        r.SetRound(30);
        cha.Add(r);
        cha.Add(pointer);
      }
      k++;
      // Body.X cycles from 0 down to -99; for example, k=105 gives -5.
      ca.Body.X = -(k % 100);

      hover1 = HitObj(cha, MouseX, MouseY);

  

      Draw(g, cha);
    }
   
  }

}
