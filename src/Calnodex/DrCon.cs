/*
 * Scrollable container whose Inial method builds a body child and vertical and horizontal
 * scrollbars from markup; the body holds the content. Scroll offsets and their maxima live on
 * Body. A scrollbar drag sends a fraction through OnEvent and the wheel sends a delta.
 * CalculateConScrollMax recomputes the maxima, hides bars that are not needed and sizes and places
 * the thumbs. Inial must run before the other members, because they dereference Body and the bars.
 */
using System;

namespace Calnodex
{
  public class DrCon:DrObj
  {
    public DrObj Body;
    public DrObj BarV;
    public DrObj BtnV;
    public DrObj BarH;
    public DrObj BtnH;
    /// <summary>
    /// Width of both scrollbars, also used as the scroll padding while a bar is shown.
    /// </summary>
    public float Thick = 10;
    /// <summary>
    /// Multiplier that grows while wheel events arrive less than 350 ms apart.
    /// </summary>
    int WheelWeight = 1;
    DateTime WheelWeightTick = DateTime.Now;
    public override DrObj Inial()
    {
      Childs.Clear();
      // The child order here fixes the indexes used below: body is 0, the vertical bar 1 and the
      // horizontal bar 2, each bar holding its thumb as child 0.
      string bdy = "<body dock='fill' /><scrollbar dock='right' width=" + Thick + " >"
      +"<scrollbtn width='100%' height=50 drag='vm' cursor='hand' fill='lightgray' hover={fill='gray'} /></scrollbar>"
      +"<scrollbar dock='bottom' height=" + Thick + " fill='#F3F1F5'>"
      + "<scrollbtn height='100%' drag='hm' width=50  cursor='hand' fill='lightgray' hover={fill='gray'} /></scrollbar>";
      
      DOM d = new DOM();
      d.ParserBody(bdy);
      dom.DrChild(this, d);

      PaddingScrollH = PaddingScrollV = Thick;
    
      IsContainer = true;
      Body = Childs[0];
      BarV = Childs[1];
      BtnV = BarV.Childs[0];
      BarH = Childs[2];
      BtnH = BarH.Childs[0];
   
      Parser(dom);
      
      Body.dom = dom;
      Body.IsBody = true;
      dom.Draw = Body;
      Body.DefaultCursor = this.DefaultCursor;
        return Body;
    }
    public override void Loaded()
    {

    }
    #region 解析
    public override void Update(string key, object value)
    {
      try
      {
        key = key.ToLower();
        // Unknown keys are ignored, and exceptions during the update are swallowed.
        if (!Enum.IsDefined(typeof(DName), key))
          return;
        DName dname = (DName)Enum.Parse(typeof(DName), key);
        switch (dname)
        {
          case DName.dock: base.Update(key, value); break;
          case DName.edit:
          case DName.tab:
          case DName.layout:
          case DName.textpointer:
          case DName.textalign:
          case DName.color:
          // Content-related keys go to Body, because Body holds the content.
          case DName.fill:
          case DName.padding:
            if (Body != null)
              Body.Update(key, value);
            break;
          default: base.Update(key, value); break;
        }
      }
      catch
      {
      }
    }
    #endregion
    #region 事件
    public override void OnEvent(object evt, object sender, object value)
    {
      if (evt != null)
        switch (evt.ToString())
        {
          // Thumb drags report a fraction of the track, turned into an offset by SetConScrollV or
          // SetConScrollH.
          case "vm":  { SetConScrollV(F.ToFloat(value)); break; }
          case "hm":   { SetConScrollH(F.ToFloat(value)); break; }
          case "mousewheel":
            {
              double span = DateTime.Now.Subtract(WheelWeightTick).TotalMilliseconds;
              if (span < 350)
                WheelWeight++;
              else
                WheelWeight = 1;
              WheelWeightTick = DateTime.Now;

              // For example, a wheel value of 120 scrolls 6 on the first notch and 18 on a third
              // notch inside 350 ms; while F.F11.IsCtrl is set it scrolls horizontally.
              if (F.F11.IsCtrl)
                DoConScrollH(-(F.ToFloat(value) / 20 * WheelWeight));
              else
                DoConScrollV(-(F.ToFloat(value) / 20 * WheelWeight));
            }
            break;
        }
     }
    

    #endregion
    #region 滚动条
    public void LayoutCon()
    {
      if (Body.ScrollHMax == 0)
        BarH.IsVisible = false;
      else
        BarH.IsVisible = true;
      if (Body.ScrollVMax == 0)
        BarV.IsVisible = false;
      else
        BarV.IsVisible = true;
    }
    public override void Validate()
    {
      CalculateConScrollMax();
    }
    public void CalculateConScrollMax()
    {
      if (Body == null)
        return;
      // For example, content 1000 high in a 400-high body gives a vertical maximum of 600.
      Body.ScrollHMax =  Math.Max(0, Body.WidthBound() - Body.InnerWidth);
      Body.ScrollVMax =  Math.Max(0, Body.HeightBound() - Body.InnerHeight);
      #region 僚向滚动条
      BtnV.IsDisable = Body.ScrollVMax == 0;
      if (BtnV.IsDisable)
      {
        BarV.IsVisible = false;
        // Hiding the vertical bar sets PaddingScrollH to zero, and hiding the horizontal one sets
        // PaddingScrollV to zero.
        PaddingScrollH = 0;
        Body.ScrollV = 0;
        BtnV.YY = 0;
      }
      else
      {
        BarV.IsVisible = true;
        PaddingScrollH = Thick;
        if (Body.ScrollV > Body.ScrollVMax)
          Body.ScrollV = Body.ScrollVMax;
        float per = Body.ScrollV / Body.ScrollVMax;
        // Thumb length matches the visible share with a 10-pixel minimum: a 400 track with
        // 400/1000 visible gives 160; at ScrollV 300 (per 0.5) the thumb sits at 0.5 × 240 = 120.
        BtnV.Height = Math.Max(10, Body.InnerHeight / Body.HeightBound() * BarV.Height);
        BtnV.YY = per * (BarV.Height - BtnV.Height);
      }
      #endregion
      BtnH.IsDisable = Body.ScrollHMax == 0;
      if (BtnH.IsDisable)
      {
        BarH.IsVisible = false;
        PaddingScrollV = 0;
        Body.ScrollH = 0;
        
        BtnH.XX = 0;
      }
      else
      {
        BarH.IsVisible = true;
        PaddingScrollV = Thick;
        if (Body.ScrollH > Body.ScrollHMax)
          Body.ScrollH = Body.ScrollHMax;
        float per = Body.ScrollH / Body.ScrollHMax;
        BtnH.Width = Math.Max(10, Body.InnerWidth / Body.WidthBound() * BarH.Width);
        BtnH.XX = per * (BarH.Width - BtnH.Width);
      }

     
    }
    public void DoConScrollH(float delta)
    {
      float max = Body.WidthBound() - Body.InnerWidth;
      if (max > 0)
      {
        Body.ScrollHMax = max;
        // The offset is clamped to 0..max, and the thumb follows only while the bar is visible.
        Body.ScrollH += delta;
        if (Body.ScrollH > max)
          Body.ScrollH = max;
        else if (Body.ScrollH < 0)
          Body.ScrollH = 0;
        if (BarH.IsVisible)
          BtnH.XX = Body.ScrollH / max * (BarH.Width - BtnH.Width);
      }
      else
      {
        Body.ScrollHMax = 0;
        Body.ScrollH = 0;
        BarH.IsVisible = false;
      }

    }
    public void SetConScrollH(float per)
    {
      float max = Body.WidthBound() - Body.InnerWidth;
      if (max > 0)
      {
        Body.ScrollHMax = max;
        // per is used as given, so 0.25 with max 600 gives 150; the thumb itself is placed by
        // CalculateConScrollMax.
        Body.ScrollH = per * max;
      }
      else {
        Body.ScrollH = 0;
        Body.ScrollHMax = 0;
      }
     
    }
    public void DoConScrollV(float delta)
    {
      float max = Body.HeightBound() - Body.InnerHeight;
      if (max > 0)
      {
        Body.ScrollVMax = max;
        Body.ScrollV += delta;
        if (Body.ScrollV > max)
          Body.ScrollV = max;
        else if (Body.ScrollV < 0)
          Body.ScrollV = 0;
        if (BarV.IsVisible)
          BtnV.YY = Body.ScrollV / max * (BarV.Height - BtnV.Height);
      }
      else
      {
        Body.ScrollV = 0;
        Body.ScrollVMax = 0;
        BarV.IsVisible = false;
      }
    }
    public void SetConScrollV(float per)
    {
      float max = Body.HeightBound() - Body.InnerHeight;
      if (max > 0)
      {
        Body.ScrollVMax = max;
        Body.ScrollV = per * max;
      }
      else {
        Body.ScrollV = 0;
        Body.ScrollVMax = 0;
      }
    }
    #endregion
  }
}
