/*
 * Describes a rectangle in absolute coordinates that can be laid out relative to a parent Location
 * and laid out again later. Each positioning call (Left, Right, Center, LeftRight, Column, ScrollH
 * and their vertical twins) computes X/Y and size from the parent's current rectangle and also
 * records the anchor mode with its parameters. Update replays those records after the parent has
 * moved or been resized. Because every formula reads Parent.X, Parent.Width and the like, a parent
 * must be updated before its children. Horizontal and vertical anchoring are independent, and
 * percent sizes are applied before either.
 */
using System;
using System.Drawing;


namespace Calnodex
{
    public class Location
    {

        /// <summary>
        /// Absolute coordinates, not relative to Parent; Left and Top give the parent-relative
        /// view.
        /// </summary>
        public float X;
        public float Y;
        public float Width;
        public float Height;
        public Location Parent;


        private AnchorStyleH _AnchorX;
        private AnchorStyleV _AnchorY;
        /// <summary>
        /// Parameters of the current anchor: _AX1 is the offset for Left, Right and Center, the
        /// left margin for LeftRight, the gap for Column and the percent for Scroll; _AX2 is the
        /// right margin or the scroll gap.
        /// </summary>
        private float _AX1;
        private float _AX2;
        private float _AY1;
        private float _AY2;
        //column
        private int _Ct;
        /// <summary>
        /// _Ci is the zero-based column index and _Cw the number of columns spanned; the row fields
        /// below mirror these.
        /// </summary>
        private int _Ci;
        private int _Cw = 1;
        //row
        private int _Rt;
        private int _Ri;
        private int _Rw = 1;

        /// <summary>
        /// When set, Update recomputes Width as _WidthP percent of the parent's width before
        /// anchoring.
        /// </summary>
        public bool _IsWidthP;
        private float _WidthP = 100;
        public bool _IsHeightP;
        private float _HeightP = 100;

        public AnchorStyleH AnchorX
        {
            get { return _AnchorX; }
            // Changes only the mode; the stored _AX1/_AX2 stay, so Update applies the new mode
            // with the old numbers. This is the only way to select Fill or Padding.
            set
            {

                _AnchorX = value;
            }
        }

        public AnchorStyleV AnchorY
        {
            get { return _AnchorY; }
            set
            {
                _AnchorY = value;
            }
        }

        public Location()
        {
        }

        public Location(RectangleF rect)
        {
            X = rect.X;
            Y = rect.Y;
            Width = rect.Width;
            Height = rect.Height;
        }

        public Location(float x,float y,float width,float height)
        {
            X=x;
            Y=y;
            Width=width;
            Height=height;
        }

        /// <summary>
        /// Records only the parent; position and size stay zero until they are set.
        /// </summary>
        public Location(Location parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Left and Top convert the parent-relative values to absolute ones using the parent's
        /// current position, and anchor the element to the top-left.
        /// </summary>
        public Location(Location parent, float left, float top)
        {
            Parent = parent;
            Left = left;
            Top = top;
        }

        public Location(Location parent, float left, float top, float width, float height)
        {
            Parent = parent;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public RectangleF RectF()
        {
            return new RectangleF(X,Y,Width,Height);
        }

        public Rectangle Rect()
        {
            // Casting truncates toward zero, so 10.9 becomes 10.
            return new Rectangle((int)X,(int)Y,(int)Width,(int)Height);
        }

        public float Left
        {
            get
            {
                if (Parent == null)
                    return X;
                // E.g. a parent at X=50 and X=70 give Left 20.
                return X - Parent.X;
            }
            set
            {
                if (Parent != null)
                    X = value + Parent.X;
                else
                    X = value;
				
                // The relative value is stored so that Update can add the parent's new X after it
                // moves; without a parent, X is set directly.
                _AX1 = value;
                _AnchorX = AnchorStyleH.Left;
            }
        }

        public float Top
        {
            get
            {
                if (Parent == null)
                    return Y;
                return Y - Parent.Y;
            }
            set
            {
                if (Parent != null)
                    Y = value + Parent.Y;
                else
                    Y = value;
				
                _AY1 = value;
                _AnchorY = AnchorStyleV.Top;
            }
        }

        public float Right
        {
            get
            {
                if (Parent == null)
                    return Width;
                // Gap between this element's right edge and the parent's, e.g. parent X=0,
                // Width=200 with X=150, Width=30 gives 20.
                return Parent.X + Parent.Width - X - Width;
            }
            set
            {
                // Uses the current Width, so set Width before Right; without a parent, X is left
                // unchanged and only the anchor is recorded.
                if (Parent != null)
                    X = Parent.X + Parent.Width - Width - value;
                _AX1 = value;
                _AnchorX = AnchorStyleH.Right;
            }
        }

        public float Bottom
        {
            get
            {
                if (Parent == null)
                    return Height;
                return Parent.Y + Parent.Height - Y - Height;
            }
            set
            {
                if (Parent != null)
                    Y = Parent.Y + Parent.Height - Height - value;
                _AY1 = value;
                _AnchorY = AnchorStyleV.Bottom;
            }
        }

        public float Center
        {
            set
            {
                // The value is an offset from the centred position: parent X=0, Width=200, own
                // Width 50 and value 10 give X=85.
                if (Parent != null)
                    X = Parent.X + Parent.Width / 2f - Width / 2f + value;
                _AX1 = value;
                _AnchorX = AnchorStyleH.Center;
            }
        }

        public float Middle
        {

            set
            {
                if (Parent != null)
                    Y = Parent.Y + Parent.Height / 2f - Height / 2f + value;
                _AY1 = value;
                _AnchorY = AnchorStyleV.Middle;
            }
        }

        public void LeftRight(float left, float right)
        {
            if (Parent != null)
            {
                X = Parent.X + left;
                // Width stretches between both margins and is clamped at zero when they overlap;
                // e.g. parent X=0, Width=200, left 10, right 20 give X=10, Width=170.
                Width = Math.Max(0, Parent.X + Parent.Width - right - X);
            }
            _AX1 = left;
            _AX2 = right;
            _AnchorX = AnchorStyleH.LeftRight;

        }

        public void TopBottom(float top, float bottom)
        {
            if (Parent != null)
            {
                Y = Parent.Y + top;
                Height = Math.Max(0, Parent.Y + Parent.Height - bottom - Y);
            }
            _AY1 = top;
            _AY2 = bottom;
            _AnchorY = AnchorStyleV.TopBottom;

        }

        public float WidthP
        {
            get
            {
                // Reports the actual ratio rather than the stored _WidthP, and returns 100 when
                // there is no parent or its width is zero, which avoids a division by zero.
                if (Parent == null || Parent.Width == 0)
                    return 100;
                return Width / Parent.Width * 100;
            }
            set
            {
                _WidthP = value;
                // Setting the flag makes the percentage persistent: Update reapplies it before
                // anchoring, so Right or Center anchors see the new width.
                _IsWidthP = true;
                if (Parent != null)
                    Width = Parent.Width * _WidthP / 100f;
            }
        }

        public float HeightP
        {
            get
            {
                if (Parent == null || Parent.Height == 0)
                    return 100;
                return Height / Parent.Height * 100;
            }
            set
            {
                _HeightP = value;
                _IsHeightP = true;
                if (Parent != null)
                    Height = Parent.Height * _HeightP / 100f;
            }
        }

        public void XY(float x, float y)
        {
            X = x;
            Y = y;
            // Anchors are cleared so that Update leaves these absolute coordinates as they are.
            _AnchorX = AnchorStyleH.None;
            _AnchorY = AnchorStyleV.None;
        }

        public void Flow(float y)
        {
            // Only the vertical position becomes fixed; horizontal anchoring is kept.
            Y = y;
            _AnchorY = AnchorStyleV.None;
        }

        public void Column(int totalColumn, int index, float space)
        {

            Column(totalColumn, index, space, 1);
        }

        public void Column(int totalColumn, int index, float space, int weight)
        {
            // totalColumn > 0 guards the division; with no parent, only the settings are recorded.
            if (Parent != null && totalColumn > 0)
            {
                // Splits the parent's width into equal columns with a space-wide gap before,
                // between and after them. Parent Width=310, 3 columns and space 10 give gw=90;
                // index 1 starts at Parent.X+110, and weight 2 spans 190, which is two columns
                // plus the gap between them.
                float gw = (Parent.Width - (totalColumn + 1) * space) / totalColumn;
                X = Parent.X + (gw + space) * index + space;
                if (weight == 1)
                    Width = gw;
                else
                    Width = (gw + space) * weight - space;

            }
            _AnchorX = AnchorStyleH.Column;
            _Ct = totalColumn;
            _Ci = index;
            _Cw = weight;
            _AX1 = space;
        }

        public void Row(int totalRow, int index, float space)
        {
            Row(totalRow, index, space, 1);
        }

        public void Row(int totalRow, int index, float space, int weight)
        {
            if (Parent != null && totalRow > 0)
            {
                // Same layout as Column, along the vertical axis.
                float rh = (Parent.Height - (totalRow + 1) * space) / totalRow;
                Y = Parent.Y + (rh + space) * index + space;
                if (weight == 1)
                    Height = rh;
                else
                    Height = (rh + space) * weight - space;
            }
            _AnchorY = AnchorStyleV.Row;
            _Rt = totalRow;
            _Ri = index;
            _Rw = weight;
            _AY1 = space;
        }

        public void ScrollH(float percent, float space)
        {
            if (Parent != null)
            {
                // Travel range left after the element and both gaps; percent 0 puts the element at
                // the left gap and 100 at the right. E.g. parent Width=200, own Width=40, space 5
                // give a travel of 150, and 50 percent gives X=Parent.X+80.
                float rw = Parent.Width - Width - space * 2;
                X = Parent.X + space + rw * percent / 100f;
            }
            _AnchorX = AnchorStyleH.Scroll;
            _AX1 = percent;
            _AX2 = space;
        }

        public void ScrollV(float percent, float space)
        {
            if (Parent != null)
            {
                float rh = Parent.Height - Height - space * 2;
                Y = Parent.Y + space + rh * percent / 100f;
            }
            _AnchorY = AnchorStyleV.Scroll;
            _AY1 = percent;
            _AY2 = space;
        }

        /// <summary>
        /// Text form of the horizontal anchor with its parameters, e.g. "left 12" or "leftright 10
        /// 20"; Fill and Scroll give only the keyword, and modes not listed, such as Column, give
        /// an empty string.
        /// </summary>
        public string GetAnchorX()
        {
            switch (_AnchorX)
            {
                case AnchorStyleH.None:
                    return "";
                case AnchorStyleH.Left:
                    return "left "+_AX1;
                case AnchorStyleH.Right:
                    return "right "+_AX1;
                case AnchorStyleH.Center:
                    return "center "+_AX1;
                case AnchorStyleH.LeftRight:
                    return "leftright "+_AX1+" "+_AX2;
                case AnchorStyleH.Fill:
                    return "fill";
                case AnchorStyleH.Scroll:
                    return "scroll";
            }
            return "";
        }

        public string GetAnchorY()
        {
            switch (_AnchorY)
            {
                case AnchorStyleV.None:
                    return "";
                case AnchorStyleV.Top:
                    return "top "+_AY1;
                case AnchorStyleV.Bottom:
                    return "bottom "+_AY1;
                case AnchorStyleV.Middle:
                    return "middle "+_AY1;
                case AnchorStyleV.TopBottom:
                    return "topbottom "+_AY1+" "+_AY2;
                case AnchorStyleV.Fill:
                    return "fill";
                case AnchorStyleV.Scroll:
                    return "scroll";
            }
            return "";
        }

        public void Update()
        {
            if (Parent != null)
            {

                // Percent sizes go first so that the anchor formulas below use the updated Width
                // and Height.
                if (_IsWidthP)
                    Width = Parent.Width * _WidthP / 100f;
                if (_IsHeightP)
                    Height = Parent.Height * _HeightP / 100f;
                switch (_AnchorX)
                {
                    case AnchorStyleH.Left:
                        X = _AX1 + Parent.X;
                        break;
                    case AnchorStyleH.Right:
                        X = Parent.X + Parent.Width - Width - _AX1;
                        break;
                    case AnchorStyleH.Center:
                        X = Parent.X + Parent.Width / 2f - Width / 2f + _AX1;
                        break;
                    case AnchorStyleH.LeftRight:
                        X = Parent.X + _AX1;
                        Width = Math.Max(0, Parent.X + Parent.Width - _AX2 - X);
                        break;
                    // Padding uses _AX1 as the same margin on both sides.
                    case AnchorStyleH.Padding:
                        X = Parent.X + _AX1;
                        Width = Parent.Width - _AX1 * 2f;
                        break;
                    case AnchorStyleH.Scroll:
                        // Re-runs ScrollH with the stored percent and space, which records the
                        // same values again.
                        ScrollH(_AX1, _AX2);
                        break;
                    case AnchorStyleH.Fill:
                        X = Parent.X;
                        Width = Parent.Width;
                        break;
                    case AnchorStyleH.Column:
                        // Same formula as Column, using the stored count, index, weight and gap.
                        float gw = (Parent.Width - (_Ct + 1) * _AX1) / _Ct;
                        X = Parent.X + (gw + _AX1) * _Ci + _AX1;
                        if (_Cw == 1)
                            Width = gw;
                        else
                            Width = (gw + _AX1) * _Cw - _AX1;
                        break;
                }
                switch (_AnchorY)
                {
                    case AnchorStyleV.Top:
                        Y = _AY1 + Parent.Y;
                        break;
                    case AnchorStyleV.Bottom:
                        Y = Parent.Y + Parent.Height - Height - _AY1;
                        break;
                    case AnchorStyleV.Middle:
                        Y = Parent.Y + Parent.Height / 2f - Height / 2f + _AY1;
                        break;
                    case AnchorStyleV.TopBottom:
                        Y = Parent.Y + _AY1;
                        Height = Math.Max(0, Parent.Y + Parent.Height - _AY2 - Y);
                        break;
                    case AnchorStyleV.Padding:
                        Y = Parent.Y + _AY1;
                        Height = Parent.Height - _AY1 * 2f;
                        break;
                    case AnchorStyleV.Fill:
                        Y = Parent.Y;
                        Height = Parent.Height;
                        break;
                    case AnchorStyleV.Scroll:
                        ScrollV(_AY1, _AY2);
                        break;
                    case AnchorStyleV.Row:
                        float rh = (Parent.Height - (_Rt + 1) * _AY1) / _Rt;
                        Y = Parent.Y + (rh + _AY1) * _Ri + _AY1;
                        if (_Rw == 1)
                            Height = rh;
                        else
                            Height = (rh + _AY1) * _Rw - _AY1;
                        break;
                }
            }
        }


        /// <summary>
        /// Debug text with the absolute xywh, the parent-relative ltrb and both anchor modes.
        /// </summary>
        public override string ToString()
        {
            string re = "xywh[" + X + "," + Y + "," + Width + "," + Height + "]"+
            " ltrb{" + Left + "," + Top + "," + Right + "," + Bottom + "} " + _AnchorX + "," + _AnchorY;

            return re;
        }
    }
}
