/*
 * A scrolling viewport: content lives in Body, and Validate grows Body to cover its children. It
 * then lays out a horizontal and a vertical scrollbar, plus a corner square, for each axis where
 * Body overflows and the scroll flag is on. Body.X and Body.Y act as scroll offsets; Validate
 * clamps them at the farthest allowed negative value and derives each thumb's position from them.
 * Validate must run again after the size, the offsets or Body's children change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Calnodex.Draw
{
    public class DrawContainerObj : DrawObj
    {
        public DrawObj Body = new DrawObj();
        public bool ScrollVertical = true;
        public bool ScrollHorizone = true;
        /// <summary>
        /// Thickness of the scrollbars and arrow buttons, and the side of the corner square.
        /// </summary>
        public float Weith = 12;
        /// <summary>
        /// Each bar is a track (ScrollH or ScrollV) holding a thumb (the 0 part) and two arrow
        /// buttons (the 1 and 2 parts).
        /// </summary>
        DrawObj ScrollH = new DrawObj();
        DrawObj ScrollH0 = new DrawObj();
        DrawImageObj ScrollH1 = new DrawImageObj(0, 0, "arrowleft.png");
        DrawImageObj ScrollH2 = new DrawImageObj(0, 0, "arrowright.png");
        DrawObj ScrollV = new DrawObj();
        DrawObj ScrollV0 = new DrawObj();
        DrawImageObj ScrollV1 = new DrawImageObj(0, 0, "arrowup.png");
        DrawImageObj ScrollV2 = new DrawImageObj(0, 0, "arrowdown.png");
        DrawObj ScrollVH = new DrawObj();
        public DrawContainerObj()
        {
        }
        /// <summary>
        /// The container itself is transparent and the given color goes to Body; Validate runs
        /// here, so all parts exist right after construction.
        /// </summary>
        public DrawContainerObj(float x, float y, float width, float height, Color color)
        {
            this.X = x; this.Y = y; this.Width = width; this.Height = height;
            this.Front = Color.Transparent;
            this.Body.Width = width; Body.Height = height;
            this.Body.Front = color;
            this.Validate();
        }
        public override void Validate()
        {
            // Fewer than three children means the parts have not been added yet. They are built
            // once, because later calls find Body, the corner square and both bars.
            if (Childs.Count < 3)
            {
                this.Add(Body);
                this.Add(ScrollVH);
                this.Add(this.ScrollH);
                this.ScrollH.Add(this.ScrollH0);
                this.ScrollH.Add(this.ScrollH1);
                this.ScrollH.Add(this.ScrollH2);
                this.Add(this.ScrollV);
                this.ScrollV.Add(this.ScrollV0);
                this.ScrollV.Add(this.ScrollV1);
                this.ScrollV.Add(this.ScrollV2);
                ScrollH.Front = Color.WhiteSmoke;
                ScrollH0.Front = Color.LightGray;
                ScrollH1.Back = Color.LightGray;
                ScrollH2.Back = Color.LightGray;
                ScrollV.Front = Color.WhiteSmoke;
                ScrollV0.Front = Color.LightGray;
                ScrollV1.Back = Color.LightGray;
                ScrollV2.Back = Color.LightGray;
                ScrollVH.Front = ScrollV.Front;
            }
            // Body is never smaller than the container and grows to the farthest child edge: a
            // child at X 150 with width 100 in a 200-wide container makes Body 250 wide.
            float maxX = this.Width;
            float maxY = this.Height;
            foreach (DrawObj o in Body.Childs)
            {
                maxX = Math.Max(maxX, o.X + o.Width);
                maxY = Math.Max(maxY, o.Y + o.Height);
            }
            Body.Width = maxX;
            Body.Height = maxY;
            // Decided before either bar is placed; when both axes overflow, each bar stops Weith
            // short to leave room for the corner square.
            bool both = Body.Width > Width && this.ScrollHorizone && Body.Height > Height && this.ScrollVertical;
            if (Body.Width > Width && this.ScrollHorizone)
            {
                ScrollH.Y = Height - Weith;
                ScrollH1.Width = ScrollH2.Width = ScrollH1.Height = ScrollH2.Height = ScrollH.Height = ScrollH0.Height = Weith;
                ScrollH1.X = 0;
                // The thumb is Thick long, which is one unit by default.
                ScrollH0.Width = Thick;
                if (Body.X > 0)
                {
                    Body.X = 0;
                }
                if (both)
                {
                    ScrollH.Width = Width - Weith;
                    ScrollH2.X = ScrollH.Width - ScrollH2.Width;
                    // Thumb travel: the track minus both arrow buttons and the thumb length.
                    float hw = ( ScrollH.Width - Weith * 2) - this.Thick;
                    // Most negative allowed Body.X; the extra Weith lets the content scroll clear
                    // of the vertical bar.
                    float maxHeight = -Body.Width + Width - Weith;
                    if (Body.X < maxHeight)
                    {
                        Body.X = maxHeight;
                    }
                    // Guards the division when the scroll limit is zero.
                    if (maxHeight == 0)
                    {
                        ScrollH0.X = Weith;
                    }
                    else
                    {
                        ScrollH0.X = Weith + Body.X / maxHeight * hw;
                    }
                }
                else
                {
                    ScrollH.Width = Width;
                    ScrollH2.X = ScrollH.Width - ScrollH2.Width;
                    float hw = ( ScrollH.Width - Weith * 2) - this.Thick;
                    float maxHeight = -Body.Width + Width;
                    if (Body.X < maxHeight)
                    {
                        Body.X = maxHeight;
                    }
                    if (maxHeight == 0)
                    {
                        ScrollH0.X = Weith;
                    }
                    else
                    {
                        // Maps the offset onto the thumb. With Width 200, a 500-wide Body and no
                        // vertical bar, the limit is -300 and the travel is 175. At Body.X -150
                        // the thumb sits at 12 + 0.5 × 175 = 99.5.
                        ScrollH0.X = Weith + Body.X / maxHeight * hw;
                    }
                }
                ScrollH.Visible = true;
            }
            else { ScrollH.Visible = false; }
            // Vertical counterpart of the horizontal layout, using Body.Y and heights.
            if (Body.Height > Height && this.ScrollVertical)
            {
                ScrollV.X = Width - Weith;
                ScrollV1.Width = ScrollV2.Width = ScrollV1.Height = ScrollV2.Height = ScrollV.Width = ScrollV0.Width = Weith;
                ScrollV1.X = 0;
                ScrollV0.Height = Thick;
                if (Body.Y > 0)
                {
                    Body.Y = 0;
                }
                if (both)
                {
                    ScrollV.Height = Height - Weith;
                    ScrollV2.Y = ScrollV.Height - ScrollV2.Height;
                    float hw = (ScrollV.Height - Weith * 2) - this.Thick;
                    // The extra Weith keeps the last content rows clear of the horizontal bar.
                    float maxHeight = -Body.Height + Height - Weith;
                    if (Body.Y < maxHeight)
                    {
                        Body.Y = maxHeight;
                    }
                    if (maxHeight == 0)
                    {
                        ScrollV0.Y = Weith;
                    }
                    else
                    {
                        ScrollV0.Y = Weith + Body.Y / maxHeight * hw;
                    }
                }
                else
                {
                    ScrollV.Height = Height;
                    ScrollV2.Y = ScrollV.Height - ScrollV2.Height;
                    float hw = (ScrollV.Height - Weith * 2 ) - this.Thick;
                    float maxHeight = -Body.Height + Height ;
                    if (Body.Y < maxHeight)
                    {
                        Body.Y = maxHeight;
                    }
                    if (maxHeight == 0)
                    {
                        ScrollV0.Y = Weith;
                    }
                    else
                    {
                        ScrollV0.Y = Weith + Body.Y / maxHeight * hw;
                    }
                }
                ScrollV.Visible = true;
            }
            else { ScrollV.Visible = false; }
            // The corner square fills the gap where both bars meet and takes the vertical track's
            // color.
            if (both)
            {
                ScrollVH.X = Width - Weith;
                ScrollVH.Y = Height - Weith;
                ScrollVH.Width = ScrollVH.Height = Weith;
                ScrollVH.Visible = true;
            }
            else
            {
                ScrollVH.Visible = false;
            }
        }
    }
}
