/*
 * A drawable rectangle that owns a tree of child shapes through Add, Remove and the Parent link.
 * Changing Width or Height on a shape with children calls ValidateAnchor, which moves or resizes
 * each child according to the keywords in its Anchor string, so a layout follows its parent. The
 * Front and Back setters cache solid brushes for Draw, and SetRound builds an optional rounded
 * outline path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Calnodex.Draw
{
    public class DrawObj
    {
        public float X = 0;
        public float Y = 0;
        public float Thick = 1;
        /// <summary>
        /// BFront is created only here, so a shape made with the parameterless constructor has no
        /// brush and Draw paints nothing until Front is set.
        /// </summary>
        public Color Front
        {
            get { return _Front; }
            set
            {
                _Front = value;
                if (this.BFront != null) this.BFront.Dispose();
                this.BFront = new SolidBrush(_Front);
            }
        }
        private Color _Front = Color.Black;
        public Color Back { 
            get{
                return _Back;
            }
            set
            {
                _Back = value;
                if (this.BBack != null) this.BBack.Dispose();
                this.BBack = new SolidBrush(_Back);
            }
        }
        private Color _Back = Color.Empty;
        public bool Visible = true;
        /// <summary>
        /// When the width changes on a shape with children, the width, right and center anchors are
        /// applied in that order, each given the previous width.
        /// </summary>
        public float Width { 
            get{
                return _Width;
            }
            set
            {
                float old = _Width;
                _Width = value;
                if (old != _Width)
                {
                    if (Childs.Count > 0)
                    {
                        ValidateAnchor(old, "width");
                        ValidateAnchor(old, "right");
                        ValidateAnchor(old, "center");
                    }
                }
            }
        }
        private float _Width = 0;
        /// <summary>
        /// Same as Width, for the height, middle and bottom anchors.
        /// </summary>
        public float Height
        {
            get
            {
                return _Height;
            }
            set
            {
                float old = _Height;
                _Height = value;
                if (old != _Height)
                {
                    if (Childs.Count > 0)
                    {
                        ValidateAnchor(old, "height");
                        ValidateAnchor(old, "middle");
                        ValidateAnchor(old, "bottom");
                    }
                }
            }
        }
        private float _Height = 0;
        /// <summary>
        /// Inset used only by the line and col anchors.
        /// </summary>
        public float Margin;
        public GraphicsPath Path;
        public float Rotation = 0;
        public bool IsContainer
        {
            get { return _IsContainer; }
            set
            {
                _IsContainer = value;
            }
        }

        private bool _IsContainer = false;
        public DrawObj Parent;
        public List<DrawObj> Childs = new List<DrawObj>();
        /// <summary>
        /// Keywords are matched as substrings, so one string can hold several, such as
        /// "right,bottom".
        /// </summary>
        public string Anchor = "";
        public Brush BFront;
        public Brush BBack;
        public DrawObj()
        {
        }
        /// <summary>
        /// Width and Height are set before any child exists, so no anchoring runs during
        /// construction.
        /// </summary>
        public DrawObj(float x, float y, float width, float height, Color color)
        {
            this.X = x; this.Y = y; this.Width = width; this.Height = height;
            this.Front = color;
        }
        public void Add(DrawObj child)
        {
            child.Parent = this;
            this.Childs.Add(child);
        }
        public void Remove(DrawObj child)
        {
            child.Parent = null;
            this.Childs.Remove(child);
        }

        public virtual void Validate()
        {
            
        }
        /// <summary>
        /// Applies one anchor keyword to every child whose Anchor contains it, then recurses into
        /// that child; old is this shape's size before the change. The Width and Height setters
        /// never pass line or col, so those cases run only when called directly.
        /// </summary>
        public void ValidateAnchor(float old, string type)
        {
            switch (type)
            {
                case "width":
                    foreach (DrawObj o in this.Childs)
                    {
                        if (o.Anchor.IndexOf(type) >= 0)
                        {
                            // The child grows by the parent's change: a parent going from 100 to
                            // 150 turns a 40-wide child into 90.
                            float value = this.Width - old;
                            o.Width += value;
                        }
                    }
                    break;
                case "center":
                    foreach (DrawObj o in this.Childs)
                    {
                        if (o.Anchor.IndexOf(type) >= 0)
                        {
                            // Centers horizontally: a parent width of 200 and a child width of 50
                            // put X at 75.
                            o.X = (this.Width - o.Width) / 2;
                            o.ValidateAnchor(o.Width, type);
                        }
                    }
                    break;
                case "right":
                    foreach (DrawObj o in this.Childs)
                    {
                        if (o.Anchor.IndexOf(type) >= 0)
                        {
                            // Shifts X by the parent's change, keeping the child's distance from
                            // the right edge.
                            float value = this.Width - old;
                            float oldWidth = o.Width;
                            o.X += value;
                            o.ValidateAnchor(oldWidth, type);
                        }
                    }
                    break;
                case "line":
                    foreach (DrawObj o in this.Childs)
                    {
                        if (o.Anchor.IndexOf(type) >= 0)
                        {
                            float oldWidth = o.Width;
                            // Stretches the child across the parent minus Margin on each side:
                            // width 100 and Margin 5 give X 5 and width 90.
                            o.X = Margin;
                            o.Width = Width - Margin * 2;
                            o.ValidateAnchor(oldWidth, type);
                        }
                    }
                    break;
                case "height":
                    foreach (DrawObj o in this.Childs)
                    {
                        if (o.Anchor.IndexOf(type) >= 0)
                        {
                            float value = this.Height - old;
                            o.Height += value;
                        }
                    }
                    break;
                case "middle":
                    foreach (DrawObj o in this.Childs)
                    {
                        if (o.Anchor.IndexOf(type) >= 0)
                        {
                            o.Y = (this.Height - o.Height) / 2;
                            o.ValidateAnchor(o.Width, type);
                        }
                    }
                    break;
                case "bottom":
                    foreach (DrawObj o in this.Childs)
                    {
                        if (o.Anchor.IndexOf(type) >= 0)
                        {
                            // Shifts Y by the parent's change, keeping the child's distance from
                            // the bottom edge.
                            float value = this.Height - old;
                            float oldHeight = o.Height;
                            o.Y += value;
                            o.ValidateAnchor(oldHeight, type);
                        }
                    }
                    break;
                case "col":
                    foreach (DrawObj o in this.Childs)
                    {
                        if (o.Anchor.IndexOf(type) >= 0)
                        {
                            float oldHeight = o.Height;
                            // Vertical counterpart of line: Y becomes Margin and the height fills
                            // the parent minus two margins.
                            o.Y = Margin;
                            o.Height = Height - Margin * 2;
                            o.ValidateAnchor(oldHeight, type);
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Fills at 0,0 in the current Graphics coordinates rather than at X,Y; children are not
        /// drawn here.
        /// </summary>
        public virtual void Draw(Graphics g)
        {
            if (BFront != null)
            {
                RectangleF r = new RectangleF(0, 0, Width, Height);
                g.FillRectangle(BFront, r);
            }
        }
        /// <summary>
        /// Insets the path by half the stroke thickness so a Thick-wide outline stays inside the
        /// bounds: Width 100 with Thick 2 gives a 98-wide rectangle starting at 1. The path does
        /// not follow later size changes, so call this again after resizing.
        /// </summary>
        public void SetRound(int radius)
        {
            Path = new GraphicsPath();
            ShapeBuilder.Rounded(Path, new RectangleF(Thick / 2, Thick / 2, Width - Thick, Height - Thick), radius);
        }
    }
}
