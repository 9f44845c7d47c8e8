/*
 * Models one node of a drawable tree built from SVG-like markup: each SvgObj holds layout through
 * a Location, styling (pens, brushes, font), optional geometry as a GraphicsPath, and a list of
 * child nodes. Property setters do more than store values: they rebuild pens and brushes, measure
 * text, size the node, and push layout changes down to the children through UpdateLocChilds and
 * UpdateLoc. Inial and UpdateLoc walk the tree parent-first, so each child reads its parent's
 * already-updated position. CheckChange compares a numeric fingerprint of the geometry and calls
 * CheckPath to rebuild the shape only when position or size moved. GetValue walks up the Parent
 * chain to resolve variables, while GetById, GetByName and GetByXY search downward.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Calnodex.Code;


namespace Calnodex
{
    public class SvgObj
    {

        public List<SvgObj> Childs = new List<SvgObj>();
        /// <summary>
        /// Per-node variables. Keys ignore case, so "Color" and "color" are the same entry.
        /// GetValue falls back to ancestors when a key is missing here.
        /// </summary>
        public Dictionary<string, object> Var = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A child constructed with a parent shares the parent's Font instance until Font, FontSize
        /// or FontStyle replaces Fon with a new one.
        /// </summary>
        public Font Fon = new Font("Tahoma", 10);
        public SvgObj Parent;
        /// <summary>
        /// Holds the rectangles returned by MeasureTextBlock for the current text. CalTextSize
        /// copies the first one into size.
        /// </summary>
        public List<RectangleF> sizes = new List<RectangleF>();

        string _Tag = "";
        bool _Visible = true;
        bool _Clip = true;
        bool _Debug = true;

        public Location Loc;

        string _Padding = "";
        string _Shadow = "";
        string _Id = "";
        string _Name = "";
        string _Text = "";
        string _TextSize = "";
        string _D = "";
        string _TextAlign = "";
        string _Stroke = "";
        float _StrokeWidth = 1;
        float _StrokeOptical = 1;
        string _Fill = "";
        float _FillOptical = 1;
        string _TextColor = "";
        float _Optical = 1;
        string _Href = "";
        string _Font = "";

        float _CX = 0;
        float _CY = 0;
        float _R = 0;

        float _X1 = 0;
        float _X2 = 0;
        float _Y1 = 0;
        float _Y2 = 0;
        float _DX = 0;
        float _DY = 0;

        float _LineSpace = 0;
        float _Space = 0;
        float _CharSpace = 0;
        bool _WrapText = false;

        /// <summary>
        /// Starts as NaN so the first CheckChange always reports a change, because NaN compares
        /// unequal to every float.
        /// </summary>
        float _Track = float.NaN;

        public SolidBrush TextBrush;
        public SolidBrush BackColor;
        public Pen BorderColor;
        public GraphicsPath GPath;
        /// <summary>
        /// When set, GetByXY hit-tests against this path instead of the layout rectangle.
        /// </summary>
        public GraphicsPath CPath;

        public RectangleF size;

        /// <summary>
        /// Set once the D setter has built GPath from path data.
        /// </summary>
        public bool GPathTran = false;

        /// <summary>
        /// Position recorded by Inial, and refreshed by UpdateLoc for text nodes, after layout has
        /// resolved.
        /// </summary>
        public float X0 = 0;
        public float Y0 = 0;
        public bool IsText = false;

        public bool IsContainer = false;
        public bool IsPath = false;

        public SvgObj()
        {
            Loc = new Location();
        }

        /// <summary>
        /// Copies the parent's Location into a new one and shares the parent's font. Only the
        /// back-link is set here; the parent's Childs list is not touched.
        /// </summary>
        public SvgObj(SvgObj parent)
        {
            Parent = parent;
            Loc = new Location(parent.Loc);
            Fon = parent.Fon;
        }

        /// <summary>
        /// Parses the markup into F1.Block1, then runs F1.Solve1.Do over it with F.Current pointed
        /// at this object. The previous F.Current is put back afterwards, so a nested call restores
        /// its caller's target when it returns.
        /// </summary>
        public void Parser(string content)
        {
            F1.Block1 = new Block(content);
            F1.Block1.ParserChild();
            var cur = F.Current;
            F.Current = this;
            F1.Solve1.Do(F1.Block1);
            F.Current = cur;
        }

        /// <summary>
        /// Resolves layout top-down. A left- or top-anchored node starts at its parent's X or Y
        /// before Loc.Update runs. A node with no TextColor of its own borrows the parent's text
        /// brush. Children are visited after the parent, so they see its final position.
        /// </summary>
        public void Inial()
        {
            if (Parent != null)
            {
                if (Loc.AnchorX == AnchorStyleH.Left)
                {
                    Loc.X = Parent.X;
                }

                if (Loc.AnchorY == AnchorStyleV.Top)
                {
                    Loc.Y = Parent.Y;
                }

                Loc.Update();

                if (TextColor == "")
                {
                    TextBrush = Parent.TextBrush;
                }

            }

            // Record the resolved origin before the children move anything.
            X0 = Loc.X;
            Y0 = Loc.Y;

            if (Childs.Count > 0)
            {
                foreach (SvgObj s in Childs)
                {
                    s.Inial();
                }
            }
        }

        public string Tag
        {
            get { return _Tag; }
            set
            {
                _Tag = value;
            }
        }

        public bool Visible
        {
            get { return _Visible; }
            set
            {
                _Visible = value;
            }
        }

        public bool Clip
        {
            get { return _Clip; }
            set
            {
                _Clip = value;
            }
        }

        public bool Debug
        {
            get { return _Debug; }
            set
            {
                _Debug = value;
            }
        }



        /// <summary>
        /// Each geometry setter writes through to Loc and then re-lays out the children, because
        /// their positions may depend on this node's box.
        /// </summary>
        public float X
        {
            get { return Loc.X; }
            set
            {
                Loc.X = value;
                UpdateLocChilds();
            }
        }

        public float Y
        {
            get { return Loc.Y; }
            set
            {
                Loc.Y = value;
                UpdateLocChilds();
            }
        }

        public float Width
        {
            get { return Loc.Width; }
            set
            {
                Loc.Width = value;
                // An explicit width clears the percentage flag, so the fixed value is not replaced
                // by a percentage of the parent on the next update.
                Loc._IsWidthP = false;
               
                UpdateLocChilds();
            }
        }

        /// <summary>
        /// Alias of Width with the same side effects.
        /// </summary>
        public float W
        {
            get { return Loc.Width; }
            set
            {
                Loc.Width = value;
                Loc._IsWidthP = false;
                UpdateLocChilds();
            }
        }

        public float Height
        {
            get { return Loc.Height; }
            set
            {
                Loc.Height = value;
                Loc._IsHeightP = false;
                UpdateLocChilds();
            }
        }

        /// <summary>
        /// Alias of Height with the same side effects.
        /// </summary>
        public float H
        {
            get { return Loc.Height; }
            set
            {
                Loc.Height = value;
                Loc._IsHeightP = false;
                UpdateLocChilds();
            }
        }

        public float WidthP
        {
            get { return Loc.WidthP; }
            set
            {
                Loc.WidthP = value;
                UpdateLocChilds();
            }
        }
        public float HeightP
        {
            get { return Loc.HeightP; }
            set
            {
                Loc.HeightP = value;
                UpdateLocChilds();
            }
        }

        public float Left
        {
            get { return Loc.Left; }
            set
            {
                Loc.Left = value;
                UpdateLocChilds();
            }
        }
        public float Top
        {
            get { return Loc.Top; }
            set
            {
                Loc.Top = value;
                UpdateLocChilds();
            }
        }
        public float Right
        {
            get { return Loc.Right; }
            set
            {
                Loc.Right = value;
                UpdateLocChilds();
            }
        }

        public float Bottom
        {
            get
            {
                return Loc.Bottom;
            }
            set
            {
                Loc.Bottom = value;
                UpdateLocChilds();
            }
        }

        /// <summary>
        /// Write-only: hands the value to Loc.Center and then re-lays out the children.
        /// </summary>
        public float Center
        {
            set
            {
                Loc.Center = value;
                UpdateLocChilds();
            }
        }

        public float Middle
        {
            set
            {
                Loc.Middle = value;
                UpdateLocChilds();
            }
        }

        /// <summary>
        /// The getter always returns 0. The setter scrolls the location by the given amount.
        /// </summary>
        public float ScrollH
        {
            get { return 0; }
            set
            {
                Loc.ScrollH(value, 0);
                UpdateLocChilds();
            }
        }

        public float ScrollV
        {
            get { return 0; }
            set
            {
                Loc.ScrollV(value, 0);
                UpdateLocChilds();
            }
        }

        /// <summary>
        /// Accepts one, two or four space-separated values. One value sets all four sides. Two
        /// values set top/bottom, then left/right, and a "*" leaves that pair unchanged. Four
        /// values pass the first and third to TopBottom and the fourth and second to LeftRight. Any
        /// other count stores the string but leaves the location unchanged.
        /// </summary>
        public string Padding
        {
            get { return _Padding; }
            set
            {
                _Padding = value.Trim();
                string[] sp = _Padding.Split(' ');
                if (sp.Length == 1)
                {
                    float padding = F.StringToFloat(sp[0]);
                    Loc.TopBottom(padding, padding);
                    Loc.LeftRight(padding, padding);

                    UpdateLocChilds();
                    return;
                }
                if (sp.Length == 2)
                {
                    if (sp[0] != "*")
                    {
                        Loc.TopBottom(F.StringToFloat(sp[0]), F.StringToFloat(sp[0]));
                    }
                    if (sp[1] != "*")
                    {
                        Loc.LeftRight(F.StringToFloat(sp[1]), F.StringToFloat(sp[1]));
                    }
                    UpdateLocChilds();
                    return;
                }
                if (sp.Length == 4)
                {
                    // For "1 2 3 4" this calls TopBottom(1, 3) and LeftRight(4, 2).
                    Loc.TopBottom(F.StringToFloat(sp[0]), F.StringToFloat(sp[2]));
                    Loc.LeftRight(F.StringToFloat(sp[3]), F.StringToFloat(sp[1]));
                    
                    UpdateLocChilds();
                }
            }
        }

        public string Shadow
        {
            get { return _Shadow; }
            set
            {
                _Shadow = value;
            }
        }

        public float CX
        {
            get { return _CX; }
            set
            {
                _CX = value;
            }
        }

        public float CY
        {
            get { return _CY; }
            set
            {
                _CY = value;
            }
        }

        public float R
        {
            get { return _R; }
            set
            {
                _R = value;
            }
        }

        public float X1
        {
            get { return _X1; }
            set
            {
                _X1 = value;
            }
        }

        public float X2
        {
            get { return _X2; }
            set
            {
                _X2 = value;
            }
        }

        public float Y1
        {
            get { return _Y1; }
            set
            {
                _Y1 = value;
            }
        }

        public float Y2
        {
            get { return _Y2; }
            set
            {
                _Y2 = value;
            }
        }

        public float DX
        {
            get { return _DX; }
            set
            {
                _DX = value;
            }
        }

        public float DY
        {
            get { return _DY; }
            set
            {
                _DY = value;
            }
        }

        public string Id
        {
            get { return _Id; }
            set
            {
                _Id = value;
            }
        }

        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
            }
        }

        /// <summary>
        /// The stored text is the decoded form of the assigned value. Assigning it re-measures the
        /// text, which can resize text nodes.
        /// </summary>
        public string Text
        {
            get { return _Text; }
            set
            {
                _Text = F1.DecodeText(value);
                CalTextSize();
            }
        }

        /// <summary>
        /// "auto" derives the font size from the current height. Any other value scales the
        /// measured text size. See CalTextSize and CalTextSize1.
        /// </summary>
        public string TextSize
        {
            get { return _TextSize; }
            set
            {
                _TextSize = value;
                if (_TextSize == "auto")
                {
                    CalTextSize1();
                }
                else
                {
                    CalTextSize();
                }
            }
        }

        public float LineSpace
        {
            get { return _LineSpace; }
            set
            {
                _LineSpace = value;
            }
        }

        public float Space
        {
            get { return _Space; }
            set
            {
                _Space = value;
            }
        }

        public float CharSpace
        {
            get { return _CharSpace; }
            set
            {
                _CharSpace = value;
            }
        }

        public bool WrapText
        {
            get { return _WrapText; }
            set
            {
                _WrapText = value;
            }
        }

        /// <summary>
        /// Parses the path data into GPath and sizes the node to the path's bounds. Width and
        /// Height are assigned through their setters, so the children are updated as well.
        /// </summary>
        public string D
        {
            get { return _D; }
            set
            {
                _D = value;
                GPathTran = true;
                GPath = Build(_D);
                RectangleF sz = GPath.GetBounds();
                Width = sz.Width;
                Height = sz.Height;
            }
        }

        public string TextAlign
        {
            get { return _TextAlign; }
            set
            {
                _TextAlign = value;
            }
        }

        /// <summary>
        /// Returns the deepest node under the point. The point must fall inside CPath when one is
        /// set, otherwise inside the layout rectangle. Among children, a later hit overwrites an
        /// earlier one, so later entries in Childs win. When the node contains the point but no
        /// child does, the node itself is returned. Returns null when the point is outside.
        /// </summary>
        public SvgObj GetByXY(float x, float y)
        {


            if (CPath != null && CPath.IsVisible(x, y) || (CPath == null && Loc.RectF().Contains(x, y)))
            {
                if (Childs.Count == 0)
                {
                    return this;
                }
                else
                {
                    SvgObj ret = null;

                    foreach (SvgObj s in Childs)
                    {
                        SvgObj hit = s.GetByXY(x, y);
                        if (hit != null)
                        {
                            ret = hit;
                        }
                    }
                    if (ret != null)
                    {
                        return ret;
                    }
                    return this;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first, parent before children. The first node whose Id matches, ignoring case, is
        /// returned.
        /// </summary>
        public SvgObj GetById(string id)
        {
            if (_Id.ToLower() == id.ToLower())
            {
                return this;
            }
            foreach (SvgObj s in Childs)
            {
                SvgObj found = s.GetById(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search order and case rule as GetById, but matching Name.
        /// </summary>
        public SvgObj GetByName(string name)
        {
            if (_Name.ToLower() == name.ToLower())
            {
                return this;
            }
            foreach (SvgObj s in Childs)
            {
                SvgObj found = s.GetByName(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }


        /// <summary>
        /// Measures the text with the node's font and stores the results in sizes and size. Only
        /// nodes with IsText set, and TextSize not "auto", are resized. One factor scales both
        /// sides: "2" on a 40x12 measurement gives 80x24. Two factors scale width and height
        /// separately. With an empty TextSize, the measured size is adopted only when the
        /// measurement returned a single rectangle.
        /// </summary>
        void CalTextSize()
        {
            if (_Text.Length > 0)
            {
                F1.Draw1.DFont = Fon;
                sizes = F1.Draw1.MeasureTextBlock(Text);
                size = sizes[0];
                if ((_TextSize != "auto") && (IsText))
                {
                    if (_TextSize.Length > 0)
                    {

                        string[] szp = _TextSize.Split(' ');
                        if (szp.Length == 1)
                        {
                            float sz = F.StringToFloat(szp[0]);

                            Width = size.Width * sz;
                            Height = size.Height * sz;
                        }
                        if (szp.Length == 2)
                        {
                            float ww = F.StringToFloat(szp[0]);
                            float hh = F.StringToFloat(szp[1]);
                            Width = size.Width * ww;
                            Height = size.Height * hh;


                        }

                    }
                    else
                    {
                        if (sizes.Count == 1)
                        {
                            Width = size.Width;
                            Height = size.Height;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Derives the font size from the box height. A height of 21 gives font size 10. Going
        /// through FontSize re-measures the text, but with TextSize "auto" that does not resize the
        /// node again.
        /// </summary>
        void CalTextSize1()
        {
            if (Height > 0)
            {
                FontSize = Height / 2.1f;

            }

        }


        /// <summary>
        /// Each stroke change replaces the pen, disposing the old one. The new pen uses the current
        /// width and opacity, with round caps at both ends.
        /// </summary>
        public string Stroke
        {
            get
            {
                return _Stroke;
            }
            set
            {
                _Stroke = value;
                if (BorderColor != null) BorderColor.Dispose();
                BorderColor = new Pen(F.ToColor(value, _StrokeOptical), _StrokeWidth);
                BorderColor.StartCap = LineCap.Round;
                BorderColor.EndCap = LineCap.Round;
            }
        }
        public float StrokeWidth
        {
            get
            {
                return _StrokeWidth;
            }
            set
            {
                _StrokeWidth = value;
                if (BorderColor != null) BorderColor.Dispose();
                BorderColor = new Pen(F.ToColor(_Stroke, _StrokeOptical), _StrokeWidth);
                BorderColor.StartCap = LineCap.Round;
                BorderColor.EndCap = LineCap.Round;
            }
        }
        /// <summary>
        /// The pen is rebuilt only when a stroke color is already set. Otherwise the value waits
        /// until Stroke is assigned.
        /// </summary>
        public float StrokeOptical
        {
            get
            {
                return _StrokeOptical;
            }
            set
            {
                _StrokeOptical = value;
                if (_Stroke.Length > 0)
                {
                    if (BorderColor != null) BorderColor.Dispose();
                    BorderColor = new Pen(F.ToColor(_Stroke, _StrokeOptical), _StrokeWidth);
                    BorderColor.StartCap = LineCap.Round;
                    BorderColor.EndCap = LineCap.Round;
                }

            }
        }

        /// <summary>
        /// Builds a fresh brush from the color and the current fill opacity.
        /// </summary>
        public string Fill
        {
            get
            {
                return _Fill;
            }
            set
            {
                _Fill = value;
                BackColor = new SolidBrush(F.ToColor(_Fill, _FillOptical));
            }
        }
        /// <summary>
        /// As with StrokeOptical, the brush is rebuilt only when a fill color exists.
        /// </summary>
        public float FillOptical
        {
            get
            {
                return _FillOptical;
            }
            set
            {
                _FillOptical = value;
                if (_Fill.Length > 0)
                {
                    BackColor = new SolidBrush(F.ToColor(_Fill, _FillOptical));
                }

            }
        }

        /// <summary>
        /// The text brush is built from the color alone; the opacity properties do not affect it. A
        /// node that leaves this empty inherits its parent's brush in Inial.
        /// </summary>
        public string TextColor
        {

            get
            {
                return _TextColor;
            }
            set
            {
                _TextColor = value;
                TextBrush = new SolidBrush(F.ToColor(value));
            }
        }

        /// <summary>
        /// Sets stroke and fill opacity together, and each rebuilds its own pen or brush if a color
        /// is set.
        /// </summary>
        public float Optical
        {
            get
            {
                return _Optical;
            }
            set
            {
                _Optical = value;
                StrokeOptical = value;
                FillOptical = value;

            }
        }
        /// <summary>
        /// For an image path, the image is fetched from Cache. The node takes the image's pixel
        /// size only when both Width and Height are still 0, so an explicit size set earlier is
        /// kept.
        /// </summary>
        public string Href
        {
            get
            {
                return _Href;
            }
            set
            {
                _Href = value;

                if (F.IsImageExtention(_Href))
                {
                    Image img = Cache.GetImage(_Href);
                    if (img != null)
                    {
                        if ((Width == 0) && (Height == 0))
                        {
                            Width = img.Width;
                            Height = img.Height;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Comma-separated "name", "name,size" or "name,size,style". A single name keeps the
        /// current size but builds the font without a style argument, so the style becomes regular.
        /// Four or more parts leave Fon unchanged.
        /// </summary>
        public string Font
        {
            get
            {
                return _Font;
            }
            set
            {
                _Font = value;

                string[] szp = _Font.Split(',');
                if (szp.Length == 1)
                {
                    Fon = new Font(szp[0], Fon.Size);
                    CalTextSize();
                }
                else if (szp.Length == 2)
                {
                    Fon = new Font(szp[0], F.StringToFloat(szp[1]));
                    CalTextSize();
                }
                else if (szp.Length == 3)
                {
                    Fon = new Font(szp[0], F.StringToFloat(szp[1]), DrawEx.GetFontStyle(szp[2]));
                    CalTextSize();
                }
            }
        }

        /// <summary>
        /// Rebuilds the font with the same family and style, then re-measures the text.
        /// </summary>
        public float FontSize
        {
            get
            {
                return Fon.Size;
            }
            set
            {
                Fon = new Font(Fon.Name, value, Fon.Style);
                CalTextSize();
            }
        }

        public string FontStyle
        {
            // Returns the enum's text, for example "Bold, Italic" for a combined style.
            get
            {
                return Fon.Style.ToString();
            }
            set
            {
                Fon = new Font(Fon.Name, Fon.Size, DrawEx.GetFontStyle(value));
                CalTextSize();
            }
        }

        /// <summary>
        /// Produces a line such as rect[10,20 100x50], followed by the text in quotes when there is
        /// any.
        /// </summary>
        public override string ToString()
        {
            string ret = Tag + "[" + X + "," + Y + " " + Width + "x" + Height + "]";
            if (Text.Length > 0)
            {
                ret += " Text=\"" + Text + "\"";
            }

            return ret;
        }

        /// <summary>
        /// Indents each level by Level * d spaces. With d = 2, a grandchild (level 2) gets 4
        /// spaces. Each child line ends with CRLF.
        /// </summary>
        public string ToFullFormatString(int d, int Level)
        {
            string ret = "".PadLeft(Level * d) + this.ToString();
            if (Childs.Count > 0)
            {
                ret += "\r\n";
                foreach (SvgObj p in Childs)
                {
                    ret += p.ToFullFormatString(d, Level + 1) + "\r\n";
                }
            }
            return ret;
        }


        /// <summary>
        /// Recomputes the location, rebuilds the shape if the geometry changed, and then recurses.
        /// Text nodes also refresh X0 and Y0 so they follow the new position.
        /// </summary>
        public void UpdateLoc()
        {
            Loc.Update();
            CheckChange();
            if (IsText)
            {
                X0 = X;
                Y0 = Y;
            }
            foreach (SvgObj s in Childs)
            {
                s.UpdateLoc();
            }
        }


        /// <summary>
        /// Updates only the descendants. The caller has already changed this node's Loc directly.
        /// </summary>
        public void UpdateLocChilds()
        {
            foreach (SvgObj s in Childs)
            {
                s.UpdateLoc();
            }
        }


        /// <summary>
        /// Combines position and size into one float weighted by four primes. For X=1 and Y=W=H=0
        /// the result is 977. It is used only to detect that something moved.
        /// </summary>
        float TrackNumber()
        {
            return Loc.X * 977 + Loc.Y * 983 + Loc.Width * 991 + Loc.Height * 997;
        }


        /// <summary>
        /// Returns true and rebuilds the path when the fingerprint differs from the last stored
        /// one. The fingerprint is stored only after CheckPath, so it reflects the geometry the
        /// path was built from.
        /// </summary>
        public bool CheckChange()
        {
            float tm = TrackNumber();
            bool change = (tm != _Track);
            if (change)
            {
                CheckPath();
                _Track = TrackNumber();
            }
            
            return change;
        }



        /// <summary>
        /// Reads space-separated tokens: a command letter followed by its coordinates. Upper case
        /// is absolute; lower case is relative to the current point p1. H and V take one coordinate
        /// and keep the other axis. Tokens that are not commands are skipped. "M 0 0 L 10 0 V 5 Z"
        /// draws (0,0)-(10,0), then (10,0)-(10,5), then closes the figure. If a command has too few
        /// numbers after it, parsing stops and the path built so far is returned.
        /// </summary>
        GraphicsPath Build(string content)
        {


            string[] sp = _D.Split(' ');
            GraphicsPath _CPath = new GraphicsPath();
            PointF p1 = new PointF();
            PointF p2 = new PointF();
            try
            {
                for (int i = 0; i < sp.Length; i++)
                {
                    string tag = sp[i];

                    switch (tag)
                    {
                        // A move only changes the current point; it adds no segment.
                        case "M":
                            p1 = new PointF(F.StringToFloat(sp[i + 1]), F.StringToFloat(sp[i + 2]));
                            i += 2;
                            break;
                        case "m":
                            p1 = new PointF(p1.X + F.StringToFloat(sp[i + 1]), p1.Y + F.StringToFloat(sp[i + 2]));
                            i += 2;
                            break;
                        case "L":
                            p2 = new PointF(F.StringToFloat(sp[i + 1]), F.StringToFloat(sp[i + 2]));
                            i += 2;
                            _CPath.AddLine(p1, p2);
                            p1 = p2;
                            break;
                        case "l":
                            p2 = new PointF(p1.X + F.StringToFloat(sp[i + 1]), p1.Y + F.StringToFloat(sp[i + 2]));
                            i += 2;
                            _CPath.AddLine(p1, p2);
                            p1 = p2;
                            break;

                        case "H":
                            p2 = new PointF(F.StringToFloat(sp[i + 1]), p1.Y);
                            i += 1;
                            _CPath.AddLine(p1, p2);
                            p1 = p2;
                            break;
                        case "h":
                            p2 = new PointF(p1.X + F.StringToFloat(sp[i + 1]), p1.Y);
                            i += 1;
                            _CPath.AddLine(p1, p2);
                            p1 = p2;
                            break;

                        case "V":
                            p2 = new PointF(p1.X, F.StringToFloat(sp[i + 1]));
                            i += 1;
                            _CPath.AddLine(p1, p2);
                            p1 = p2;
                            break;
                        case "v":
                            p2 = new PointF(p1.X, p1.Y + F.StringToFloat(sp[i + 1]));
                            i += 1;
                            _CPath.AddLine(p1, p2);
                            p1 = p2;
                            break;
                        // Z closes every open figure in the path; z closes only the current one.
                        case "Z":
                            _CPath.CloseAllFigures();
                            break;
                        case "z":
                            _CPath.CloseFigure();
                            break;

                    }
                }
            }
            catch
            {
            }
            return _CPath;
        }


        /// <summary>
        /// Rebuilds GPath from the Tag and the current size. A radius or size of zero clears the
        /// path for the shapes that need one. IsPath is set for every recognized tag.
        /// </summary>
        public void CheckPath()
        {
            switch (Tag)
            {
                case "rect":
                    if (_R != 0)
                    {
                        GPath = new GraphicsPath();
                        // The rectangle is in local coordinates starting at 0,0. The radius is
                        // truncated to an int for ShapeBuilder.Rounded.
                        ShapeBuilder.Rounded(GPath, new RectangleF(0, 0, Loc.Width, Loc.Height), (int)_R);
                    }
                    else
                    {
                        GPath = null;
                    }
                    IsPath = true;
                    break;
                case "dot":
                    if (_R != 0)
                    {
                        GPath = new GraphicsPath();
                        GPath.AddEllipse(new RectangleF(0, 0, _R * 2, _R * 2));
                        size = new RectangleF(0, 0, _R * 2, _R * 2);
                        // A dot sizes its own box to the circle's diameter, so R = 5 makes the
                        // node 10x10.
                        Loc.Width = _R * 2;
                        Loc.Height = _R * 2;
                    }
                    else
                    {
                        GPath = null;
                    }
                    IsPath = true;
                    break;
                case "circle":
                    if (_R != 0)
                    {
                        GPath = new GraphicsPath();
                        // Unlike dot, the circle is centered on the local origin, while size still
                        // reports a box starting at 0,0.
                        GPath.AddEllipse(new RectangleF(-_R, -_R, _R * 2, _R * 2));
                        size = new RectangleF(0, 0, _R * 2, _R * 2);
                    }
                    else
                    {
                        GPath = null;
                    }
                    IsPath = true;
                    break;

                case "ellipse":
                case "elip":
                    if (Width > 0 && Height > 0)
                    {
                        GPath = new GraphicsPath();
                        GPath.AddEllipse(new RectangleF(0, 0, Width, Height));
                    }
                    else
                    {
                        GPath = null;
                    }
                    IsPath = true;
                    break;

                case "textp":
                    if (Text.Length > 0)
                    {
                        GPath = new GraphicsPath();

                        GPath.AddString(Text, Fon.FontFamily, (int)Fon.Style, Fon.Size, new Point(0, 0), new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip));

                    }
                    else
                    {
                        GPath = null;
                    }
                    IsPath = true;
                    break;
                case "line":
                    GPath = new GraphicsPath();
                    GPath.AddLine(X1, Y1, X2, Y2);
                    IsPath = true;
                    break;
                // Coordinates are percentages of the node's size. X1 = 50 with Width = 200 puts
                // the start at x = 100. Nothing is built without a parent.
                case "linep":
                    if (Parent != null)
                    {
                        GPath = new GraphicsPath();
                        GPath.AddLine(_X1 * Width / 100, _Y1 * Height / 100, _X2 * Width / 100, _Y2 * Height / 100);
                    }
                    IsPath = true;
                    break;
            }
        }

        /// <summary>
        /// Looks up the name here, then in each ancestor in turn. Returns null when no node on the
        /// chain has it.
        /// </summary>
        public object GetValue(string name)
        {

            if (Var.ContainsKey(name))
            {
                return Var[name];
            }

            if (Parent != null)
            {
                return Parent.GetValue(name);
            }

            return null;
        }

        /// <summary>
        /// Replaces any existing entry. A null value only removes the key, which lets later lookups
        /// fall back to the parent's value.
        /// </summary>
        public void SetValue(string name, object value)
        {
            if (Var.ContainsKey(name))
            {
                Var.Remove(name);
            }
            if (value != null)
            {
                Var.Add(name, value);
            }
        }
    }



}
