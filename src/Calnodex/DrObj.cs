/*
 * Keeps one node of a tree of drawable elements and carries it through property parsing, layout,
 * painting and hit testing. Update, reached through Parser or one key at a time, turns key/value
 * pairs from an Obj or the linked DOM into layout, style, text, image, binding, scroll and event
 * fields. Sizing comes first: CalculateChildSize and CalculateMySize resolve percent, auto, ratio
 * and dock sizes, and a named layout assigns child anchors. CalculateLocation then turns anchors
 * or docks into absolute X/Y inside the container's inner rectangle, subtracts the container's
 * scroll offsets and rebuilds the shape path. Draw paints this node and its children, and stores
 * in Mx the transform that HitObj later inverts. Parent, Container, Childs, dom, Target and a
 * TextStyle that NewChild and Before/After share by reference are the state that ties these steps
 * together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Calnodex.Code;

namespace Calnodex
{
	// ---------------------------------------------------------
	// DrObj
	// ---------------------------------------------------------
	public class DrObj
	{
		/// <summary>
		/// X, Y, Width and Height are absolute once CalculateLocation has run; AnchorX/AnchorY are
		/// offsets inside the container's inner rectangle, used only on an axis where no side flag
		/// (IsLeft/IsRight/IsCenter or IsTop/IsMiddle/IsBottom) is set.
		/// </summary>
		public float X, Y, Width, Height, AnchorX, AnchorY;
		/// <summary>
		/// Any Dock other than None makes CalculateMySize and CalculateLocation size and place this
		/// object with CalculateDock instead of anchors and size types.
		/// </summary>
		public Docks Dock = Docks.None;
		/// <summary>
		/// Side offsets take effect only while the matching Is flag below is set; Update sets each
		/// value together with its flag, and the "x"/"y" keys clear the flags again.
		/// </summary>
		public float Left, Right, Center, Top, Bottom, Middle;
		public bool IsLeft, IsRight, IsCenter, IsTop, IsBottom, IsMiddle;
		public float PaddingLeft, PaddingTop, PaddingRight, PaddingBottom;
		public float MarginLeft, MarginTop, MarginRight, MarginBottom;
		/// <summary>
		/// When true, CalculateAnchor leaves X/Y untouched; SetPosition sets it for "mouse",
		/// "lookup" and "x,y" positions so those coordinates survive later layout passes.
		/// </summary>
		public bool NoAnchor;
		/// <summary>
		/// Width divided by height, used by Ratio size types; an image of 200x100 gives 2.
		/// </summary>
		public float WidthOnHeight;
		/// <summary>
		/// Floor for HeightBound, so auto height and the vertical scroll range never fall below it.
		/// </summary>
		public float MinWidth, MinHeight, VitualHeight;
		/// <summary>
		/// Weighted sum of the last rounded geometry, compared in CalculateLocation to notice a
		/// move or resize; 0 means no geometry has been recorded yet.
		/// </summary>
		float xywh = 0f;
		/// <summary>
		/// ArrangeRow sets a child's Top to the negative of this value.
		/// </summary>
		public float Shoes;
		public float BorderRadius = 0f;
		/// <summary>
		/// Zindex is the primary key of Sort; Zorder is rewritten by Sort to the child's current
		/// position and breaks ties.
		/// </summary>
		public int Zindex = 0;
		public int Zorder = 0;
		public bool IsContainer, IsBody, IsBreak, IsCover;

		public bool IsTougle;
		public float CharX = 0f;
		public float CharY = 0f;
		public DrObj Pointer;

		// Draw Clip Rect
		public RectangleF RectF, RectB;
		/// <summary>
		/// Object handed to every Fi call and binding; checkstatus, css, before, after and GetO
		/// cast it to Obj.
		/// </summary>
		public object Target;
		public object Lookup;
		/// <summary>
		/// Text and Value read and write through this DOM; Loaded, CheckMode, ToString and gradient
		/// fills use it without a null check.
		/// </summary>
		public DOM dom;
		/// <summary>
		/// Parent is the tree parent; Container supplies the rectangle used for anchoring and
		/// scrolling, defaults to Parent in CalculateLocation, and "con=root" points it at the
		/// topmost ancestor.
		/// </summary>
		public DrObj Parent, Container;
		// ShowdowX != 0
		public float ShowdowX, ShowdowY;
		/// <summary>
		/// IsOverflow keeps the object out of both drawing and hit testing.
		/// </summary>
		public bool IsFull, IsOverflow;
		public bool IsFreeze;

		public bool IsPath;
		public float PathWidth, PathHeight;
		/// <summary>
		/// Path ends up in absolute coordinates after CalculateLocation; PathSVG keeps the
		/// untransformed SVG outline that BuildShape clones for shape "path".
		/// </summary>
		public GraphicsPath Path, PathSVG;
		/// <summary>
		/// IsFillModColor is set when the fill value contains a comma; Draw then rebuilds a
		/// gradient brush from dom's "fill" on every paint.
		/// </summary>
		public bool IsFillColor, IsFillModColor;
		public Brush FillColor;
		/// <summary>
		/// FillMode 16 sends the image through Fill16 instead of drawing it inside the padding.
		/// </summary>
		public int FillMode;

		public bool IsBorder;
		public Pen BorderColor, BorderShadowColor;
		public bool IsText, IsTextSize, IsTextSimple, IsNewLine;
		public bool ReadOnly;

		public List<Tiken> Bind;
		public object BindTarget;
		public StringEdit sedit;
		public float LineSpace;
		public float Space;

		public int StartIndex = 0;

		public int Start = 0;
		public int End = 0;
		public int Curr = 0;

		public bool TextPointer;
		public bool IsBaseLine;

		public bool IsEditing, IsDisable, IsActive, IsFocus, IsHover, IsSelected, IsShowPointer;
		public bool CanHit, IsRadio;
		// ShadowColor == null meanning no show shadow
		public Brush ShadowColor;
		public Color ShaColor;
		public bool IsAutoCreate;
		public bool IsTextLine;
		// 使能换行
		public bool IsWrap;
		public bool IsTextWithColor;
		public bool IsFontSizeAuto, NoBreakText, IsBox;

		public float PaddingScrollV, PaddingScrollH;
		/// <summary>
		/// Child objects registered through the "drag" key as scroll thumbs; the scroll methods
		/// move them and CalculateScrollMax disables them when nothing can scroll.
		/// </summary>
		public DrObj scrV, scrH;
		/// <summary>
		/// ScrollV/ScrollH are subtracted from the X/Y of every object that uses this one as its
		/// Container.
		/// </summary>
		public float ScrollV, ScrollH;
		public float ScrollVMax, ScrollHMax;
		public bool NoScroll;
		public bool NoPaddingLeft, NoPaddingTop, NoPaddingRight, NoPaddingBottom;
		public bool NoDrop;

		/// <summary>
		/// Sibling drawables built by the "before" and "after" keys; they share this object's
		/// Parent and TextStyle.
		/// </summary>
		public DrObj Before, After;

		/// <summary>
		/// Reference object for the Position modes in SetPosition; with no Host, Position does
		/// nothing.
		/// </summary>
		public DrObj Host;
		public DrObj Client;

		public bool IsImage, IsGif;
		/// <summary>
		/// gifOpen is passed with every frame request to gif; gif and gifname are set only by image
		/// values ending in "gif".
		/// </summary>
		DateTime gifOpen;
		GifImage gif;
		public Image Img;

		/// <summary>
		/// Selects an entry of imgs, taken modulo the number of entries.
		/// </summary>
		public int Index;
		public bool IsMouse;

		// 为很细输线提供矩形范围
		public float BorderBound = 0f;

		/// <summary>
		/// HasMode is set once focus, hover or selectedstyle is given; Zin holds the base dom
		/// values of every key those styles touch, ZinStyle the base TextStyle, and LastModeK the
		/// state bitmask last applied by CheckMode.
		/// </summary>
		public bool HasMode;
		public Obj Zin, Focus, Hover, SelectedStyle;
		public int LastModeK = 0;
		TextStyle ZinStyle;

		public bool HasMx;
		/// <summary>
		/// Transform captured during Draw; HitTest maps screen points back through its inverse.
		/// </summary>
		public Matrix Mx;
		public float Rote = 0f;

		/// <summary>
		/// When true, the next Draw pulls the bound value once through LoadBind and then clears the
		/// flag.
		/// </summary>
		public bool BindOnDraw = false;

		/// <summary>
		/// True when no horizontal side flag is set, so AnchorX decides the position; IsFreeV is
		/// the vertical counterpart.
		/// </summary>
		public bool IsFreeH { get { return !IsLeft && !IsRight && !IsCenter; } }
		public bool IsFreeV { get { return !IsTop && !IsMiddle && !IsBottom; } }
		public RectangleF Rect { get { return new RectangleF(X, Y, Width, Height); } }
		/// <summary>
		/// Box inside the padding and the rectangle children are placed in; X=10, Width=100 and
		/// padding 5/5 give X=15, Width=90.
		/// </summary>
		public RectangleF Inner { get { return new RectangleF(X + PaddingLeft, Y + PaddingTop, Width - PaddingLeft - PaddingRight, Height - PaddingTop - PaddingBottom); } }
		/// <summary>
		/// Box including margins; OutterWidth and OutterHeight are what the line arrangers measure.
		/// </summary>
		public RectangleF Outter { get { return new RectangleF(X - MarginLeft, Y - MarginTop, Width + MarginLeft + MarginRight, Height + MarginTop + MarginBottom); } }
		public float InnerWidth { get { return Width - PaddingLeft - PaddingRight; } }
		public float InnerHeight { get { return Height - PaddingTop - PaddingBottom; } }
		public float OutterWidth { get { return Width + MarginLeft + MarginRight; } }
		public float OutterHeight { get { return Height + MarginTop + MarginBottom; } }

		/// <summary>
		/// Reads or writes whichever value actually governs the position on that axis: Left while
		/// IsLeft is set, otherwise AnchorX (YY likewise with Top/AnchorY).
		/// </summary>
		public float XX { get { return IsLeft ? Left : AnchorX; } set { if (IsLeft) Left = value;else AnchorX = value; } }
		public float YY { get { return IsTop ? Top : AnchorY; } set { if (IsTop) Top = value;else AnchorY = value; } }

		/// <summary>
		/// Without a dom, Text reads as an empty string and assignments are dropped; Value behaves
		/// the same way.
		/// </summary>
		public string Text { get { return dom != null ? dom.Text : ""; } set { if (dom != null) dom.Text = value; } }
		public object Value { get { return dom != null ? dom.Value : ""; } set { if (dom != null) dom.Value = value; } }

		/// <summary>
		/// Applies every property of the linked dom through Parser and returns this so calls can be
		/// chained.
		/// </summary>
		public virtual DrObj Inial()
		{
			Parser(dom);
			return this;
		}
		public virtual void Loaded()
		{
			// Runs the dom's "loaded" expression against Target with F.F11.Doc.CuCtr temporarily
			// pointed at this dom, then puts the previous value back.
			if (dom.GetValue("loaded") != null)
			{
				var saveCtr = F.F11.Doc.CuCtr;
				F.F11.Doc.CuCtr = dom;
				Fi.RunAll(dom.GetValue("loaded").ToString(), Target);
				F.F11.Doc.CuCtr = saveCtr;
			}
		}
		/// <summary>
		/// Empty hook that CalculateLocation calls before rounding and again after any geometry
		/// change, so a subclass can correct its size or position.
		/// </summary>
		public virtual void Validate()
		{

		}

		/// <summary>
		/// Maps a point through the inverse of m; the matrix is cloned first so the caller's Mx is
		/// not inverted in place.
		/// </summary>
		protected PointF GetHitPoint(Matrix m, float x, float y)
		{
			var ps = new PointF[] { new PointF(x, y) };
			Matrix m1 = m.Clone();
			m1.Invert();
			m1.TransformPoints(ps);
			return ps[0];
		}
		/// <summary>
		/// Same inverse mapping for the four corners of a rectangle, returned as an outline path.
		/// </summary>
		protected GraphicsPath GetHitPoint(Matrix m, RectangleF rect)
		{
			var ps = new PointF[]{
				new PointF(rect.X,rect.Y),
				new PointF(rect.X + rect.Width,rect.Y),
				new PointF(rect.X + rect.Width,rect.Y+rect.Height),
				new PointF(rect.X,rect.Y+rect.Height),
			};
			Matrix m1 = m.Clone();
			m1.Invert();
			m1.TransformPoints(ps);
			GraphicsPath gp = new GraphicsPath();
			gp.AddLines(ps);
			return gp;
		}
		/// <summary>
		/// Rejects hidden, overflowing and disabled objects, undoes any zoom/rotation through Mx,
		/// then tests the point against Path in path mode or against RectB otherwise.
		/// </summary>
		private bool HitTest(float x0, float y0)
		{
			if (!IsVisible || IsOverflow || IsDisable)
				return false;

			float x1 = x0, y1 = y0;
			if (Mx != null)
			{
				PointF ps = GetHitPoint(Mx, x0, y0);
				x1 = ps.X;
				y1 = ps.Y;
			}
			if (IsPath)
			{
				if (Path != null)
				{
					if (BorderBound != 0f)
					{
						// Moves the test point BorderBound toward the centre on each axis: with
						// X=0, Width=100 and BorderBound=3, a point at x=98 is tested at 95 and a
						// point at x=2 at 5.
						float x2 = x1 + BorderBound, y2 = y1 + BorderBound;
						if (x1 > this.X + this.Width / 2)
							x2 = x1 - BorderBound;
						if (y1 > this.Y + this.Height / 2)
							y2 = y1 - BorderBound;
						return Path.IsVisible(x2, y2);
					}
					return Path.IsVisible(x1, y1);
				}
				else
					return false;
			}
			else
				return RectB.Contains(x1, y1);
		}
		/// <summary>
		/// Depth-first search for the deepest object under the point, or null when this one is not
		/// hit.
		/// </summary>
		public DrObj HitObj(float x, float y)
		{

			if (!IsVisible || IsDisable)
				return null;
			// for DrString ,something can't hit 
			if (!CanHit && (Childs.Count == 0 || IsText))
			{
				return null;
			}
			if (HitTest(x, y))
			{
				// 没有子对像
				if (Childs.Count == 0)
					return this;

				// Children are tried from last to first because Draw paints them in list order, so
				// the topmost one wins.
				for (int i = Childs.Count - 1; i >= 0; i--)
				{
					var child = Childs[i];
					var obj1 = child.HitObj(x, y);
					if (obj1 != null)
						return obj1;
				}
				// 子对像都没有命中，自己命中
				return this;
			}
			return null;
		}

		/// <summary>
		/// Passes the query to a DrString first child; returns -1 when there is none.
		/// </summary>
		public virtual int HitAtText(float x, float y)
		{
			if (Childs.Count > 0 && Childs[0] is DrString)
				return ((DrString)Childs[0]).HitAtText(x, y);
			return -1;
		}
		/// <summary>
		/// Renumbers Zorder by current position, then sorts by Zindex*10000+Zorder, so equal Zindex
		/// keeps list order; a child with Zindex 1 at position 0 (10000) sorts after one with
		/// Zindex 0 at position 5 (5) and is drawn above it.
		/// </summary>
		public void Sort()
		{
			int i = 0;
			foreach (DrObj dr in Childs)
			{
				dr.Zorder = i;
				i++;
			}
			Childs.Sort(delegate (DrObj dr1, DrObj dr2)
			{
				return (dr1.Zindex * 10000 + dr1.Zorder - dr2.Zindex * 10000 - dr2.Zorder);
			});
		}

		/// <summary>
		/// Highest Zindex among the children, never below 0, so it returns 0 when there are no
		/// children.
		/// </summary>
		public int MaxZ()
		{
			int zmax = 0;
			foreach (DrObj dr in Childs)
			{
				zmax = Math.Max(zmax, dr.Zindex);
			}
			return zmax;
		}
		/// <summary>
		/// For each key of a mode style, stores the dom's current value under that key in Zin, so
		/// CheckMode can restore the base value before layering a mode on top.
		/// </summary>
		private void CompareMode(Obj obj)
		{
			if (Zin == null)
				Zin = new Obj();
			for (var i = 0; i < obj.Field.Keys.Count; i++)
			{
				var key = obj.Field.Keys[i].ToLower();
				if (key.Length > 0 && dom != null)
				{
					var v = dom.GetValue(key);
					Zin.Set(key, v);
				}
			}
		}

		/// <summary>
		/// Puts dom under "ctr" in Target, which must be an Obj, and runs the dom's "checkstatus"
		/// expression.
		/// </summary>
		private void CheckStatus()
		{
			if (dom != null && dom.GetValue("checkstatus") != null)
			{
				((Obj)Target).Set("ctr", dom);
				Fi.RunAll(dom.GetValue("checkstatus").ToString(), Target);
			}
		}

		/// <summary>
		/// Builds a state bitmask (focus 1, hover 2, selected 4, disabled 128; focus plus hover
		/// gives 3) and restyles only when it differs from LastModeK; returns true only in that
		/// case.
		/// </summary>
		public bool CheckMode()
		{
			if (HasMode)
			{
				int k = 0;
				if (IsFocus)
					k++;
				if (IsHover)
					k += 2;
				if (IsSelected)
					k += 4;
				if (IsDisable)
					k += 128;
				if (k != LastModeK)
				{
					// Resets to the base style and reapplies the saved base values before any mode
					// style, so an earlier mode does not leak into the new state.
					TextStyle = ZinStyle.Clone();
					Obj obj2 = new Obj();
					for (int i = 0; i < Zin.Field.Keys.Count; i++)
					{
						var key = Zin.Field.Keys[i];
						obj2.Set(key, dom.GetValue(key));
					}
					Parser(obj2);
					CheckStatus();
					// Disabled uses the theme's "disable" entry and turns off the text pointer;
					// otherwise focus, hover and selected are applied in that order, so the later
					// one wins on shared keys.
					if (IsDisable)
					{
						TextPointer = false;
						if (Cache.Theme["disable"] != null)
							Parser(Cache.Theme["disable"]);
					}
					else
					{
						if (IsFocus && Focus != null)
							Parser(Focus);
						if (IsHover && Hover != null)
							Parser(Hover);
						if (IsSelected && SelectedStyle != null)
							Parser(SelectedStyle);
					}

					LastModeK = k;

					// Boxed objects hand the new TextStyle object itself to each direct child.
					if (IsBox)
					{
						foreach (var child in Childs)
						{
							child.TextStyle = this.TextStyle;
						}
					}
					return true;
				}
			}
			// The checkstatus expression also runs when there is no mode or the state did not
			// change.
			CheckStatus();
			return false;
		}
		/// <summary>
		/// Evaluates Expression (skipped when empty or starting with '_') and renders the result as
		/// text, then does the same for every child; a null result clears the text.
		/// </summary>
		public void CalculateExpression()
		{
			if (Expression.Length > 0 && Expression[0] != '_')
			{
				object t;
				t = Fi.RunAll(Expression, Target);
				if (t != null)
				{
					if (Format.Length > 0)
					{
						// A Format with its own "{0:" placeholder is used whole; a bare Format is
						// wrapped, so "N2" becomes "{0:N2}" and 3.14159 shows as 3.14.
						if (Format.IndexOf("{0:") >= 0)
							Text = string.Format(Format, t);
						else
							Text = string.Format("{0:" + Format + "}", t);
					}
					else
						Text = t.ToString();
					SetText(Text);
				}
				else
				{
					Text = "";
					SetText("");
				}
			}
			foreach (var v in Childs)
			{
				v.CalculateExpression();
			}
		}


		/// <summary>
		/// Sizes every child and its subtree, runs the arranger named by Layout, then sizes again,
		/// because arrangers such as linea, column, hbf and bf change widths and heights; an
		/// unknown Layout name arranges nothing but still triggers the second pass.
		/// </summary>
		public void CalculateChildSize()
		{
			if (Childs.Count > 0)
			{
				foreach (var v in Childs)
				{
					v.CalculateMySize();
					v.CalculateChildSize();
				}


				if (Layout.Length > 0)
				{
					switch (Layout)
					{
						case "line": ArrangeLine(); break;
						case "linetop": ArrangeLineTop(); break;
						case "linea": ArrangeLineA(); break;
						case "column": ArrangeColumn(); break;
						case "right": ArrangeRight(); break;
						case "down": ArrangeDown(); break;
						case "row": ArrangeRow(); break;
						case "hbf": ArrangeHBF(); break;
						case "bf": ArrangeBF(); break;
					}
					foreach (var v in Childs)
					{
						v.CalculateMySize();
						v.CalculateChildSize();
					}
				}
			}
		}
		/// <summary>
		/// Resolves Width and Height from their size types unless docked; percent and dock need a
		/// Parent.
		/// </summary>
		public void CalculateMySize()
		{
			if (Dock == Docks.None)
			{
				if (WidthType == Units.Percent)
				{
					// Percent of the parent's inner width with MinWidth as floor: inner 400 at 25%
					// with MinWidth 120 gives 120 rather than 100.
					Width = Math.Max(MinWidth, Parent.InnerWidth * WidthValue / 100f);
				}
				else if (WidthType == Units.Auto)
				{
					// Auto width for non-text objects lays out the children first and then
					// measures them; text objects keep the width SetText gave them, and both are
					// raised to MinWidth.
					if (IsText == false)
					{
						if (Childs.Count > 0)
						{
							foreach (DrObj drchild in Childs)
							{
								drchild.CalculateChildSize();
								drchild.CalculateLocation();
							}
						}
						Width = WidthBound() + PaddingLeft + PaddingRight;
					}
					Width = Math.Max(MinWidth, Width);
				}
				else if (WidthType == Units.Ratio && HeightType != Units.Ratio)
				{
					// Ratio width uses Height as it stands before the height branch below runs;
					// when both axes are Ratio neither is changed.
					Width = WidthOnHeight * Height;
				}

				if (HeightType == Units.Percent)
				{
					Height = Math.Max(MinHeight, Parent.InnerHeight * HeightValue / 100f);
				}
				else if (HeightType == Units.Auto)
				{
					if (IsText == false)
						Height = HeightBound() + PaddingTop + PaddingBottom;
					Height = Math.Max(MinHeight, Height);
				}
				else if (HeightType == Units.Ratio && WidthType != Units.Ratio)
				{
					Height = Width / WidthOnHeight;
				}
			}
			else
				CalculateDock(Parent.Inner);

		}

		/// <summary>
		/// Places this object inside the container rectangle from its anchors; hidden objects and
		/// NoAnchor leave X/Y unchanged.
		/// </summary>
		public void CalculateAnchor(RectangleF container)
		{
			if (!IsVisible || NoAnchor)
				return;
			if (IsFreeH)
			{
				// Free horizontally: container X + AnchorX + MarginLeft.
				X = container.X + AnchorX + MarginLeft;
			}
			else
			{
				if (IsLeft)
				{
					if (IsRight)
					{
						X = container.X + Left + MarginLeft;
						// Stretching between Left and Right turns Auto width into Pixel so later
						// auto sizing does not undo the stretch; container width 300 with Left 10,
						// Right 20 and no margins gives Width 270.
						if (WidthType == Units.Auto)
							WidthType = Units.Pixel;
						Width = container.Width - Left - Right - MarginLeft - MarginRight;
					}
					else
						X = container.X + Left + MarginLeft;
				}
				else if (IsRight)
				{
					// Right edge aligned: container X 0, width 300, Right 20, Width 100 and
					// MarginRight 5 give X 175.
					X = container.X + container.Width - Right - Width - MarginRight;
				}
				if (IsCenter)
				{
					// Centre overrides any left/right result: container width 300, Width 100 and
					// Center 10 give X 110.
					X = container.X + container.Width / 2f - Width / 2f + Center;
				}
			}
			if (IsFreeV)
			{
				Y = container.Y + AnchorY + MarginTop;
			}
			else
			{
				if (IsTop)
				{
					if (IsBottom)
					{
						Y = Parent.Y + Top + MarginTop;
						if (HeightType == Units.Auto)
							HeightType = Units.Pixel;
						// Vertical stretch: container height 200 with Top 10 and Bottom 10 gives
						// Height 180.
						Height = container.Height - Top - Bottom - MarginTop - MarginBottom;
					}
					Y = container.Y + Top + MarginTop;
				}
				else if (IsBottom)
				{
					Y = container.Y + container.Height - Bottom - Height - MarginBottom;
				}
				if (IsMiddle)
				{
					Y = container.Y + container.Height / 2f - Height / 2f + Middle;
				}
			}
		}
		/// <summary>
		/// Top and Left docks keep their own height or width; Right and Bottom align to the far
		/// edge using their own size; Right, Bottom and Fill shrink by the parent's
		/// PaddingScrollV/PaddingScrollH, so they need a Parent.
		/// </summary>
		public void CalculateDock(RectangleF container)
		{
			switch (Dock)
			{
				case Docks.Top:
					X = container.X;
					Y = container.Y;
					Width = container.Width;
					break;
				case Docks.Right:
					X = container.X + container.Width - Width;
					Y = container.Y;
					Height = container.Height - Parent.PaddingScrollV;
					break;
				case Docks.Bottom:
					X = container.X;
					Y = container.Y + container.Height - Height;
					Width = container.Width - Parent.PaddingScrollH;
					break;
				case Docks.Left:
					X = container.X;
					Y = container.Y;
					Height = container.Height;
					break;
				case Docks.Fill:
					X = container.X;
					Y = container.Y;
					Width = container.Width - Parent.PaddingScrollH;
					Height = container.Height - Parent.PaddingScrollV;
					break;
			}
		}

		/// <summary>
		/// Fixes absolute geometry in this order: container rectangle, anchor or dock, scroll
		/// offset, Position override, Validate, rounding, change handling, hit rectangle, children,
		/// then path; children come after the parent so they see its new Inner rectangle.
		/// </summary>
		public void CalculateLocation()
		{

			if (!IsVisible)
				return;

			if (Container == null)
				Container = Parent;
			
			if (Container != null)
			{
				if (Dock == Docks.None)
				{
					CalculateAnchor(Container.Inner);
				}
				else
				{
					CalculateDock(Container.Inner);
				}
				
				// Scroll offsets move content the other way: a container ScrollV of 50 draws this
				// object 50 higher.
				X -= Container.ScrollH;
				Y -= Container.ScrollV;

			}

			// Position is a relative coordinate
			if (Position.Length > 0)
			{
				SetPosition(Position);
			}

			// something special for some object ,maybe you can't resize it
			Validate();

			X = F.FloatRound(X);
			Y = F.FloatRound(Y);
			Width = F.FloatRound(Width);
			Height = F.FloatRound(Height);

			RectF = Rect;
			// Cheap geometry signature: X=10, Y=20, W=100, H=50 gives 20+60+500+350 = 930.
			float b1 = X * 2f + Y * 3f + Width * 5f + Height * 7f;
			if (b1 != xywh)
			{
				// Only after a geometry was already recorded and dom.PP is set: the resize is
				// logged, and with a "video" value and a Process in PP that process's main window
				// is moved to the new rectangle through MoveWindow.
				if (xywh != 0f && dom != null && dom.PP != null)
				{
					System.Console.WriteLine("Resize " + ToString() + dom.PP.ToString());
					if (dom.GetValue("video") != null && dom.PP is System.Diagnostics.Process)
					{
						System.Diagnostics.Process p = (System.Diagnostics.Process)dom.PP;
						API.User32.MoveWindow(p.MainWindowHandle, (int)X, (int)Y, (int)Width, (int)Height, true);
					}
				}
				// On any change the scroll limits are recomputed and Validate runs again before
				// the new signature is stored.
				CalculateScrollMax();
				Validate();
				xywh = b1;
			}
			// make a laege rect for border
			if (BorderBound != 0)
				RectB = new RectangleF(X - BorderBound, Y - BorderBound, Width + BorderBound * 2f, Height + BorderBound * 2f);
			else
				RectB = RectF;
			for (int i = 0; i < Childs.Count; i++)
			{
				Childs[i].CalculateLocation();
			}
			// BuildShape creates the outline at local origin with size Width×Height; it is then
			// translated to X/Y and, for SVG outlines, scaled by size over view box, so PathWidth
			// 24 with Width 48 scales by 2.
			if (IsPath)
			{
				BuildShape();
				Matrix mx = new Matrix();
				mx.Translate(X, Y);
				if (PathWidth != 0f)
				{
					mx.Scale(Width / PathWidth, Height / PathHeight);
				}
				Path.Transform(mx);
				mx.Dispose();
			}
		}

		/// <summary>
		/// Walks up through Parent to the first object whose dom holds a value for name; when no
		/// ancestor has one the loop runs out and null is returned.
		/// </summary>
		public DrObj GetValue3(string name)
		{
			DrObj dr;
			for (dr = this; dr != null; dr = dr.Parent)
			{
				if (dr.dom != null)
					if (dr.dom != null && dr.dom.GetValue(name) != null)
						return dr;
			}
			return dr;
		}
		/// <summary>
		/// Lowest bottom edge among visible, undocked children, measured from the inner top: a free
		/// child at AnchorY 0 with Height 30 and a top-anchored child at Top 40 with Height 20 and
		/// MarginBottom 5 give 65; VitualHeight sets a floor.
		/// </summary>
		public float HeightBound()
		{
			float height = 0f;

			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.Dock == Docks.None)
				{
					if (drchild.IsFreeV)
					{
						height = Math.Max(height, drchild.AnchorY + drchild.Height + drchild.MarginBottom);
					}
					else if (drchild.IsTop)
					{
						height = Math.Max(height, drchild.Top + drchild.Height + drchild.MarginBottom);
					}
					else
						height = Math.Max(height, drchild.Height);
				}
			}
			return Math.Max(VitualHeight, height);
		}

		/// <summary>
		/// Rightmost edge among visible, undocked children by the same rules as HeightBound,
		/// without a floor.
		/// </summary>
		public float WidthBound()
		{
			float width = 0f;
			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.Dock == Docks.None)
				{
					if (drchild.IsFreeH)
					{
						width = Math.Max(width, drchild.AnchorX + drchild.Width + drchild.MarginRight);
					}
					else if (drchild.IsLeft)
						width = Math.Max(width, drchild.Left + drchild.Width + drchild.MarginRight);
					else
						width = Math.Max(width, drchild.Width);
				}
			}
			return width;
		}

		/// <summary>
		/// Overrides X/Y relative to Host; "bottom", "mouse", "lookup" and "x,y" clear Position
		/// after use so they apply once, while "right" and "pointer" are reapplied on every
		/// CalculateLocation.
		/// </summary>
		private void SetPosition(string posi)
		{
			if (Host == null)
				return;
			switch (posi)
			{

				case "bottom":
					XX = Host.X;
					// Goes through XX/YY so the value lands in Left/Top or AnchorX/AnchorY,
					// whichever governs this object.
					YY = Host.Y + Host.Height;
					Position = "";
					break;
				case "right":
					X = Host.X + Host.Width;
					Y = Host.Y;
					break;
				case "pointer":
					X = Host.CharX;
					Y = Host.CharY + 40;
					break;
				case "mouse":
					X = F.F11.MouseDownPointer.X;
					NoAnchor = true;
					// Just below the last mouse-down point, 12 units lower, with anchoring turned
					// off.
					Y = F.F11.MouseDownPointer.Y + 12;
					Position = "";
					break;
				case "lookup":
					NoAnchor = true;
					Position = "";
					X = Host.CharX;
					// Below the Host's caret line by font height plus 2, flipped above it when
					// that would pass the parent's vertical middle: with the parent at Y 0 and
					// height 600 the middle is 300, so CharY 350 gives Y = 350 - Height - 2.
					Y = Host.CharY + Host.TextStyle.TextFont.Height + 2f;
					float hf = Parent.Y + Parent.Height / 2f;
					if (Y > hf)
						Y = Host.CharY - Height - 2f;
					break;
				default:
					break;
			}
			// Any Position containing a comma is read as absolute "x,y", e.g. "100,50", and
			// anchoring is switched off.
			if (posi.IndexOf(',') >= 0)
			{
				string[] xy = posi.Split(',');
				X = F.StringToFloat(xy[0]);
				Y = F.StringToFloat(xy[1]);
				NoAnchor = true;
				Position = "";
			}
		}
		/// <summary>
		/// Draws the image that F.Image16 returns for the rectangle's integer width and height,
		/// stretched over the rectangle.
		/// </summary>
		void Fill16(Graphics g, Image img, RectangleF rect)
		{
			g.DrawImage(F.Image16(img, (int)rect.Width, (int)rect.Height), rect);
		}

		/// <summary>
		/// Children are painted through this method, which forwards to Draw.
		/// </summary>
		public void DrawMode(Graphics g)
		{
			Draw(g);
		}
		/// <summary>
		/// Paints shadow, border shadow, clip, fill, image, children and border in that order,
		/// inside a saved graphics state.
		/// </summary>
		public virtual void Draw(Graphics g)
		{
			if (IsOverflow || !IsVisible)
				return;
			if (BindOnDraw && Bind != null)
			{
				LoadBind();
				BindOnDraw = false;
			}
			GraphicsState gs = g.Save();
			Mx = g.Transform;
			// Zoom and rotation happen about the centre: translate to the centre, scale by
			// Zoom/100, rotate, translate back; ZoomX 200 doubles the width around the centre.
			if (Rote != 0f || ZoomX != 100f || ZoomY != 100f)
			{
				g.TranslateTransform(X + Width / 2f, Y + Height / 2f);
				g.ScaleTransform(ZoomX / 100f, ZoomY / 100f);
				g.RotateTransform(Rote);
				g.TranslateTransform(-X - Width / 2f, -Y - Height / 2f);
				Mx = g.Transform;
				HasMx = true;
			}
			else
				HasMx = false;

			RectF = Rect;

			// Path objects get a gradient image sized from the larger shadow offset (offsets 4 and
			// 6 make a 24×24 image) stretched over the outline; rectangles use the cached
			// "res/sh.png" spread 6 units beyond the left and top and 8 beyond the right and
			// bottom.
			if (ShowdowX != 0f || ShowdowY != 0f)
			{
				if (IsPath)
				{
					if (Path != null && ShadowColor != null)
					{
						int s = (int)Math.Max(ShowdowX, ShowdowY);
						var il = ShapeBuilder.ImageGradient(ShaColor, Color.FromArgb(100, Color.White), new Rectangle(0, 0, s * 4, s * 4));

						var rect2 = new RectangleF(X - 2f, Y - 2f, Width + ShowdowX + 2, Height + ShowdowY + 2f);
						Fill16(g, il, rect2);
					}
				}
				else
				{
					if (ShadowColor != null)
					{
						Fill16(g, Cache.GetCacheImage("res/sh.png"), new RectangleF(X - 6f, Y - 6f, Width + 14f, Height + 14f));
					}
				}
			}
			// BorderColor shadow
			if (BorderShadowColor != null)
			{
				if (IsPath)
				{
					if (Path != null)
					{
						g.DrawPath(BorderShadowColor, Path);
					}
				}
				else if (Width > 0)
					g.DrawRectangle(BorderShadowColor, X, Y, Width, Height);
			}

			// Clipping intersects the current clip with this object's rectangle or path region, so
			// children are cut to its bounds until the state is restored.
			if (IsClip)
			{

				if (!IsPath)
				{
					g.SetClip(RectF, CombineMode.Intersect);
				}
				else
				{

					Region r = new Region(Path);
					g.SetClip(r, CombineMode.Intersect);
					r.Dispose();

				}
			}

			if (IsFillColor && (FillColor != null || IsFillModColor))
			{
				// The gradient depends on the current rectangle or path, so the previous brush is
				// disposed and a new one built from dom's "fill" on each paint.
				if (IsFillModColor)
				{
					if (FillColor != null)
						FillColor.Dispose();
					if (IsPath)
					{
						FillColor = BrushMake(dom.GetValue("fill").ToString(), RectF, Path);
					}
					else
					{
						FillColor = BrushMake(dom.GetValue("fill").ToString(), RectF);
					}
				}
				if (IsPath)
				{
					if (Path != null)
						g.FillPath(FillColor, Path);
				}
				else
				{
					g.FillRectangle(FillColor, RectF);
				}
			}

			if (IsImage)
			{
				if (Img != null)
				{
					if (IsGif)
					{
						// Animated images take the frame that gif returns for gifOpen on every
						// paint.
						Img = gif.GetImage(gifOpen);
					}
					if (FillMode == 16)
					{
						Fill16(g, Img, RectF);
					}
					else
					{
						// A linked image is fetched from Cache again on each paint and drawn
						// inside the padding.
						if (ImgLink.Length > 0)
							Img = Cache.GetCacheImage(ImgLink);
						if (Img != null)
							g.DrawImage(Img, X + PaddingLeft, Y + PaddingTop, InnerWidth, InnerHeight);
					}
				}
			}
			if (Childs.Count > 0)
			{
				for (int j = 0; j < Childs.Count; j++)
				{
					Childs[j].DrawMode(g);
				}
			}
			// inner border
			if (HasMx)
			{
				if (IsBorder && BorderColor != null)
				{
					if (IsPath)
					{
						if (Path != null)
							g.DrawPath(BorderColor, Path);
					}
					else
					{
						// BorderSizing keeps the stroke inside the box: Width 100 with BorderWidth
						// 2 draws a 98-wide rectangle.
						if (BorderSizing)
							g.DrawRectangle(BorderColor, X, Y, Width - BorderWidth, Height - BorderWidth);
						else
							g.DrawRectangle(BorderColor, X, Y, Width, Height);
					}
				}
				g.Restore(gs);
			}
			else
			{
				g.Restore(gs);
				// inner border
				if (IsBorder && BorderColor != null)
				{
					if (IsPath)
					{
						if (Path != null)
							g.DrawPath(BorderColor, Path);
					}
					else
					{
						if (BorderSizing)
							g.DrawRectangle(BorderColor, X, Y, Width - BorderWidth, Height - BorderWidth);
						else
							g.DrawRectangle(BorderColor, X, Y, Width, Height);
					}
				}
			}
		}

		/// <summary>
		/// Handles only events named in dom.Events: a public method of that name is looked up on
		/// this object's runtime type by reflection and invoked on sender with value; exceptions
		/// are logged.
		/// </summary>
		public virtual void OnEvent(object evt, object sender, object value)
		{
			if (dom != null && dom.Events.Count > 0)
			{
				if (dom.Events.Contains(evt) && evt is string)
				{
					var method = GetType().GetMethod(evt.ToString());
					if (method != null)
					{
						try
						{
							method.Invoke(sender, new object[] { value });
						}
						catch (Exception ex)
						{ System.Console.WriteLine("Event " + evt + ": " + ex); }
					}
				}
			}
		}
		/// <summary>
		/// Central property setter: keys are lowercased and ignored unless they name a DName
		/// member; any exception is logged with the key and swallowed, so fields set before the
		/// failure keep their new values.
		/// </summary>
		public virtual void Update(string key, object value)
		{
			try
			{
				key = key.ToLower();
				if (!Enum.IsDefined(typeof(DName), key))
					return;
				var name = (DName)Enum.Parse(typeof(DName), key);
				switch (name)
				{
					// Setting x makes the object horizontally free by clearing all horizontal side
					// flags; y does the same vertically.
					case DName.x:
						AnchorX = F.ToFloat(value);
						IsLeft = false;
						IsRight = false;
						IsCenter = false;
						break;
					case DName.y:
						AnchorY = F.ToFloat(value);
						IsTop = false;
						IsMiddle = false;
						IsBottom = false;
						break;
					case DName.width:
						// A percent value is resolved at once when a Parent exists, and any
						// explicit width marks the object as a box.
						SetValueType(value, out Width, out WidthType, out WidthValue);
						if (WidthType == Units.Percent && Parent != null)
							CalculateMySize();
						IsBox = true;
						break;
					case DName.minwidth:
						MinWidth = F.ToFloat(value);
						break;
					case DName.height:
						SetValueType(value, out Height, out HeightType, out HeightValue);
						if (HeightType == Units.Percent && Parent != null)
							CalculateMySize();
						IsBox = true;
						break;
					case DName.minheight:
						MinHeight = F.ToFloat(value);
						break;
					case DName.widthonheight:
						WidthOnHeight = F.ToFloat(value);
						break;
					case DName.dock:
						Dock = SetDock((value.ToString()));
						break;
					case DName.full:
						bool wasFull = IsFull;
						IsFull = GetB(value);
						// the window chrome's maximise button sets full: the window fills its parent or comes back
						if (IsFull != wasFull && dom != null && dom.Draw == this)
							dom.Tougle("fill");
						break;
					case DName.left:
						IsLeft = true;
						Left = F.ToFloat(value);
						break;
					case DName.right:
						IsRight = true;
						Right = F.ToFloat(value);
						break;
					case DName.top:
						IsTop = true;
						Top = F.ToFloat(value);
						break;
					case DName.bottom:
						IsBottom = true;
						Bottom = F.ToFloat(value);
						break;
					case DName.center:
						IsCenter = true;
						Center = F.ToFloat(value);
						break;
					case DName.middle:
						IsMiddle = true;
						Middle = F.ToFloat(value);
						break;
					case DName.noanchor:
						NoAnchor = GetB(value);
						break;
					case DName.zindex:
						Zindex = F.ToInt(value);
						break;
					case DName.linespace:
						LineSpace = F.ToFloat(value);
						break;
					case DName.space:
						Space = F.ToFloat(value);
						break;
					case DName.lineheight:
						LineHeight = F.ToFloat(value);
						break;
					case DName.textpointer:
						TextPointer = GetB(value);
						break;
					case DName.container:
						IsContainer = GetB(value);
						break;
					case DName.con:
						// "root" climbs from Parent to the topmost ancestor; this needs Parent to
						// be set.
						if (value.Equals("root"))
						{
							Container = Parent;
							while (Container.Parent != null)
								Container = Container.Parent;
						}
						break;
					case DName.layout:
						Layout = value.ToString();
						break;
					case DName.noscroll:
						NoScroll = GetB(value);
						break;
					// "4 8" sets top/bottom 4 and left/right 8; "1 2 3" sets top 1, left/right 2,
					// bottom 3; four or more values are read as top, right, bottom, left; one
					// value sets all four sides, and parse errors are swallowed.
					case DName.padding:
						try
						{
							if (value is string)
							{
								string padding = (string)value;
								if (padding.IndexOf(' ') >= 0)
								{
									string[] ss = padding.Split(' ');
									if (ss.Length == 2)
									{
										PaddingTop = PaddingBottom = float.Parse(ss[0]);
										PaddingRight = PaddingLeft = float.Parse(ss[1]);
									}
									else if (ss.Length == 3)
									{
										PaddingTop = float.Parse(ss[0]);
										PaddingRight = PaddingLeft = float.Parse(ss[1]);
										PaddingBottom = float.Parse(ss[2]);
									}
									else
									{
										PaddingTop = float.Parse(ss[0]);
										PaddingRight = float.Parse(ss[1]);
										PaddingBottom = float.Parse(ss[2]);
										PaddingLeft = float.Parse(ss[3]);
									}
									break;
								}
							}
							PaddingLeft = PaddingTop = PaddingRight = PaddingBottom = F.ToFloat(value);
						}
						catch { }
						break;
					case DName.paddingleft:
						PaddingLeft = F.ToFloat(value);
						break;
					case DName.paddingtop:
						PaddingTop = F.ToFloat(value);
						break;
					case DName.paddingright:
						PaddingRight = F.ToFloat(value);
						break;
					case DName.paddingbottom:
						PaddingBottom = F.ToFloat(value);
						break;
					case DName.nopadding:
						NoPaddingLeft = NoPaddingTop = NoPaddingRight = NoPaddingBottom = GetB(value);
						break;
					case DName.nopaddingright:
						NoPaddingRight = GetB(value);
						break;
					case DName.nopaddingleft:
						NoPaddingLeft = GetB(value);
						break;
					case DName.nopaddingtop:
						NoPaddingTop = GetB(value);
						break;
					case DName.nopaddingbottom:
						NoPaddingBottom = GetB(value);
						break;
					// Margins use the same 1-, 2-, 3- and 4-value rules as padding.
					case DName.margin:
						try
						{
							if (value is string)
							{
								string margin = (string)value;
								if (margin.IndexOf(' ') >= 0)
								{
									string[] ss = margin.Split(' ');
									if (ss.Length == 2)
									{
										MarginTop = MarginBottom = float.Parse(ss[0]);
										MarginRight = MarginLeft = float.Parse(ss[1]);
									}
									else if (ss.Length == 3)
									{
										MarginTop = float.Parse(ss[0]);
										MarginRight = MarginLeft = float.Parse(ss[1]);
										MarginBottom = float.Parse(ss[2]);
									}
									else
									{
										MarginTop = float.Parse(ss[0]);
										MarginRight = float.Parse(ss[1]);
										MarginBottom = float.Parse(ss[2]);
										MarginLeft = float.Parse(ss[3]);
									}
									break;
								}
							}
							MarginLeft = MarginTop = MarginRight = MarginBottom = F.ToFloat(value);
						}
						catch { }
						break;
					case DName.marginleft:
						MarginLeft = F.ToFloat(value);
						break;
					case DName.margintop:
						MarginTop = F.ToFloat(value);
						break;
					case DName.marginright:
						MarginRight = F.ToFloat(value);
						break;
					case DName.marginbottom:
						MarginBottom = F.ToFloat(value);
						break;
					case DName.isbox:
						IsBox = GetB(value);
						break;
					case DName.canhit:
						CanHit = GetB(value);
						break;
					case DName.isclip:
						IsClip = GetB(value);
						break;
					case DName.wrap:
						IsWrap = GetB(value);
						break;
					case DName.newline:
						IsNewLine = GetB(value);
						break;
					case DName.multiline:
						IsMultiline = GetB(value);
						break;
					case DName.disable:
						IsDisable = GetB(value);
						break;
					case DName.visible:
						IsVisible = GetB(value);
						break;
					case DName.tougle:
						IsTougle = GetB(value);
						break;
					// A radius switches drawing to path mode so BuildShape can round the corners.
					case DName.borderradius:
						BorderRadiusU.SetValue(value);
						BorderRadius = BorderRadiusU.Value;
						IsPath = true;
						break;
					case DName.tab:
						Tab = F.ToInt(value);
						break;
					case DName.rote:
						Rote = F.ToFloat(value);
						break;
					case DName.zoom:
						ZoomX = ZoomY = F.ToFloat(value);
						break;
					case DName.zoomx:
						ZoomX = F.ToFloat(value);
						break;
					case DName.zoomy:
						ZoomY = F.ToFloat(value);
						break;
					case DName.borderbound:
						BorderBound = F.ToFloat(value);
						break;
					// Any non-empty shape turns on path mode; an empty value returns to plain
					// rectangles.
					case DName.shape:
						if (value == null || value.ToString() == "")
						{
							IsPath = false;
						}
						else
						{
							IsPath = true;
							Shape = value.ToString();
						}
						break;
					// A value ending in ".svg" loads the file through LoadSVG, which fills PathSVG
					// and sets Shape to "path"; any other value goes to ShapeBuilder.SVGPath and
					// the result is stored in Path.
					case DName.path:
						if (value == null || value.ToString() == "")
						{
							IsPath = false;
						}
						else
						{
							IsPath = true;
							if (value.ToString().EndsWith(".svg"))
							{
								LoadSVG(value.ToString());
							}
							else
							{
								Path = ShapeBuilder.SVGPath(value.ToString());
							}
						}
						break;
					case DName.istext:
						IsText = GetB(value);
						break;
					case DName.istextsize:
						IsTextSize = GetB(value);
						break;
					// The value is not used; the current dom Text is laid out again.
					case DName.text:
						IsText = true;
						SetText(Text);
						break;
					case DName.placeholder:
						PlaceHolder = value.ToString();
						break;
					case DName.content:
						IsText = true;
						Text = value.ToString();
						break;
					case DName.expression:
						Expression = value.ToString();
						break;
					case DName.expression1:
						Expression1 = value.ToString();
						break;
					case DName.style1:
						Style1 = value.ToString();
						break;
					case DName.format:
						Format = value.ToString();
						break;
					// Each edit value creates a new StringEdit: "code" enables code lookup,
					// "number" and "date" restrict the accepted characters, and any non-empty
					// value makes the object hittable; an empty text child is created when there
					// are no children.
					case DName.edit:
						Edit = value.ToString();
						{
							sedit = new StringEdit();
							if (Edit == "code")
							{
								Lookup = "code";
								sedit.HasLookup = true;
								sedit.LookupMode = LookupType.Code;
							}
							if (Edit == "number")
							{
								sedit.AcceptChars = "0123456789.-";
							}
							if (Edit == "date")
							{
								sedit.AcceptChars = "0123456789.-/";
							}
							if (Edit.Length > 0)
								CanHit = true;
							sedit.Load(this);
						}
						IsText = true;
						if (Childs.Count == 0)
							SetText("");
						break;
					case DName.datatype:
						DataType = value.ToString();
						break;
					case DName.acceptchars:
						if (sedit != null)
							sedit.AcceptChars = value.ToString();
						break;
					case DName.bind:
						BindName = value.ToString();
						// Keeps the first parsed expression from Fi.Parser as the binding path,
						// then pulls its current value into the text.
						Bind = Fi.Parser(BindName)[0];
						InialBind();
						break;
					case DName.lookup:
						if (value == null || value.ToString() == null)
						{
							Lookup = null;
							if (sedit != null)
								sedit.Load(this);
						}
						else
						{
							// String lookups are run against Target and other values are stored as
							// given; the editor reloads so it sees the new Lookup.
							if (value is string)
								Lookup = Fi.Run(Fi.Parser(value.ToString())[0], Target);
							else
								Lookup = value;
							if (sedit != null)
								sedit.Load(this);
						}
						break;
					case DName.lookupmode:
						if (value.ToString() != null)
						{
							switch (value.ToString())
							{
								case "insert":
									if (sedit != null)
										sedit.LookupMode = LookupType.Insert;
									break;
								case "auto":
									if (sedit != null)
										sedit.LookupMode = LookupType.AutoComplete;
									break;
								case "code":
									if (sedit != null)
										sedit.LookupMode = LookupType.Code;
									break;
							}
						}
						break;
					case DName.istextwithcolor:
						// Null turns colour text on, and so does any value except exactly "false".
						IsTextWithColor = (value == null) ? true : (value.ToString() == "false") ? false : true;
						break;
					case DName.font:
						// The style is cloned before changing it, because TextStyle objects are
						// shared with children from NewChild and with Before/After, which would
						// otherwise change too.
						TextStyle = TextStyle.Clone();
						TextStyle.Font = value.ToString();
						break;
					case DName.fontsize:
						TextStyle = TextStyle.Clone();
						if (value.Equals("auto"))
						{
							IsFontSizeAuto = true;
						}
						else
						{
							IsFontSizeAuto = false;
							TextStyle.FontSize = F.ToFloat(value);
						}
						break;
					case DName.fontstyle:
						TextStyle = TextStyle.Clone();
						TextStyle.Style = value.ToString();
						break;
					case DName.border:
						if (value.ToString() == "" || value.ToString() == "none")
						{
							IsBorder = false;
							BorderColor = null;
						}
						else
						{
							IsBorder = true;
							// "red 2" or "red,2" gives a 2-unit pen; any other value is read whole
							// as a colour and uses the current BorderWidth.
							var parts = value.ToString().Split(',', ' ');
							if (parts.Length == 2)
								BorderColor = new Pen(F.ToColor(parts[0]), int.Parse(parts[1]));
							else
								BorderColor = new Pen(F.ToColor(value), BorderWidth);
							SetDash(BorderColor, Dash);
						}
						break;
					case DName.borderwidth:
						IsBorder = true;
						BorderWidth = F.ToFloat(value);
						// Keeps the existing border colour, or black when there is none.
						BorderColor = new Pen((BorderColor == null) ? Color.Black : BorderColor.Color, BorderWidth);
						SetDash(BorderColor, Dash);
						break;
					case DName.dash:
						Dash = value.ToString();
						if (BorderColor != null)
							SetDash(BorderColor, Dash);
						break;
					case DName.bordershadow:

						if (value.ToString() == "" || value.ToString() == "none")
						{
							BorderShadowColor = null;
						}
						else
						{
							IsBorder = true;
							// The shadow pen is twice the border width.
							BorderShadowColor = new Pen(F.ToColor(value), BorderWidth * 2);
						}
						break;
					case DName.fill:
						if (value.ToString() == "" || value.ToString() == "none")
						{
							IsFillColor = false;
							FillColor = null;
						}
						else
						{
							IsFillColor = true;
							// Color values and single colours give a solid brush; a comma marks a
							// gradient that Draw builds from dom's "fill", so the gradient string
							// must also be present in the dom.
							if (value is Color)
							{
								FillColor = new SolidBrush((Color)value);
							}
							else
							{
								if (value.ToString().IndexOf(',') >= 0)
								{
									IsFillModColor = true;
								}
								else
								{
									FillColor = new SolidBrush(F.ToColor(value));
								}
							}
						}
						break;
					case DName.color:
						TextStyle = TextStyle.Clone();
						// "code" sets black as base and builds a colour map from the current text.
						if (value.ToString() == "code")
						{
							IsTextWithColor = true;
							TextStyle.TextBrush = new SolidBrush(F.ToColor("black"));
							TextStyle.ColorsMap = DrawEx.FormatColor(Text);
						}
						else
							TextStyle.TextBrush = new SolidBrush(F.ToColor(value));
						break;
					// All three align keys read the same tokens, so "center middle" sets both
					// horizontal and vertical alignment.
					case DName.align:
						SetAlign(value.ToString());
						break;
					case DName.textalign:
						SetAlign(value.ToString());
						break;
					case DName.alignv:
						SetAlign(value.ToString());
						break;
					case DName.baseline:
						IsBaseLine = GetB(value);
						break;
					case DName.position:
						Position = value.ToString();
						break;
					case DName.imgs:
						imgs = value.ToString();
						var ss1 = imgs.Split(',', ';');
						// Picks the image for the current Index: "a.png,b.png" with Index 3
						// selects b.png (3 % 2 = 1).
						Update("img", ss1[Index % ss1.Length].Trim());
						break;
					case DName.index:
						Index = F.ToInt(value);
						if (imgs.Length > 0)
						{
							var ss2 = imgs.Split(',', ';');
							Update("img", ss2[Index % ss2.Length].Trim());
						}
						break;
					case DName.check:
						// True selects index 1 and false index 0, i.e. the second or first entry
						// of imgs.
						if (GetB(value))
						{
							Update("index", 1);
						}
						else
						{
							Update("index", 0);
						}
						break;
					case DName.radio:
						if (GetB(value))
						{
							IsRadio = true;
						}
						else
						{
							IsRadio = false;
						}
						break;
					case DName.img:
					case DName.image:
						IsImage = true;
						if (value is Image)
						{
							Img = (Image)value;
							ImgLink = "";
						}
						else
						{
							ImgLink = value.ToString();
							// Values ending in "gif" become an animation read through GifImage;
							// other links come from Cache.
							if (ImgLink.EndsWith("gif"))
							{
								ImgLink = "";
								IsGif = true;
								gifOpen = DateTime.Now;
								gifname = value.ToString();
								gif = new GifImage(gifname);
								Img = gif.GetImage(gifOpen);
							}
							else
							{
								Img = Cache.GetImage(ImgLink);
								IsGif = false;
							}
						}
						// With a width and no height, the height follows the image aspect and
						// becomes Ratio: a 200x100 image at Width 50 gives Height 25 and
						// WidthOnHeight 2; with only a height the width follows in the same way.
						if (Width > 0 || WidthType == Units.Percent)
						{
							if (Height == 0)
							{
								Height = (Img.Height * Width) / Img.Width;
								WidthOnHeight = (float)Img.Width / (float)Img.Height;
								HeightType = Units.Ratio;
							}
						}
						if (Width == 0 && Height > 0)
						{
							Width = Img.Width * Height / Img.Height;
							WidthOnHeight = (float)Img.Width / (float)Img.Height;
							WidthType = Units.Ratio;
						}
						break;
					case DName.img16:
					case DName.image16:
						IsImage = true;
						Img = Cache.GetImage(value.ToString());
						FillMode = 16;
						break;
					case DName.cursor:

						DefaultCursor = GetCursor(value.ToString());
						CanHit = true;
						break;
					case DName.drag:
						var drag = value.ToString();
						// The object becomes the scroll thumb of its parent, or of its grandparent
						// for the "1" variants.
						if (drag == "scrollv")
						{
							Parent.scrV = this;
						}
						else if (drag == "scrollh")
						{
							Parent.scrH = this;
						}
						else if (drag == "scrollv1")
						{
							Parent.Parent.scrV = this;
						}
						else if (drag == "scrollh1")
						{
							Parent.Parent.scrH = this;
						}
						if (drag.Length > 0)
							CanHit = true;
						IsMouse = true;
						break;
					case DName.scroll:
					case DName.onclick:
					case DName.onmouseup:
					case DName.onmousedown:
					case DName.ondrop:
					case DName.onfocus:
					case DName.onhover:
						// Any of these event keys makes the object receive mouse input and hits.
						IsMouse = true;
						CanHit = true;
						NewContainer();
						break;
					case DName.shadow:
						// "color x y" sets both offsets, "color n" sets both to n, and a colour
						// alone leaves the offsets unchanged; Draw paints a shadow only while an
						// offset is non-zero.
						string[] ss3 = value.ToString().Split(' ', ',');
						ShaColor = F.ToColor(ss3[0]);
						ShadowColor = new SolidBrush(ShaColor);
						if (ss3.Length == 3)
						{
							ShowdowX = float.Parse(ss3[1]);
							ShowdowY = float.Parse(ss3[2]);
						}
						if (ss3.Length == 2)
						{
							try
							{
								if (ss3[1].Trim().Length > 0)
								{
									ShowdowY = ShowdowX = float.Parse(ss3[1]);

								}
							}
							catch
							{

							}
						}
						break;
					case DName.href:
						if (dom != null)
						{
							// Links are turned into an onclick expression stored in the dom, and
							// line breaking inside the text is turned off.
							dom.Set("onclick", "OpenUrl(ctr.href)");
							NoBreakText = true;
						}
						break;
					case DName.nav:
						if (dom != null)
						{
							dom.Set("onclick", "Navigate(ctr.nav)");
							NoBreakText = true;
						}
						break;
					case DName.css:
						if (value is string)
						{
							// Each space- or semicolon-separated name is looked up in Target, and
							// a found Obj fills only the dom keys that are still unset, so the
							// element's own values take precedence.
							var parts1 = value.ToString().Split(' ', ';');
							foreach (var part in parts1)
							{
								value = ((Obj)Target).GetValue(part);
								if (value != null && value is Obj)
								{
									UpdateDomNotNull((Obj)value);
								}
							}
						}
						else if (value is Obj)
						{
							Parser((Obj)value);
						}
						break;
					case DName.before:
						if (value is string)
							value = ((Obj)Target).GetValue((string)value);
						// Creates a sibling drawable with its own DOM, attaches it under the
						// parent's dom, and copies the style's keys into that DOM (not into
						// fields); Parent must be set.
						if (value is Obj)
						{
							Before = new DrObj();
							Before.TextStyle = TextStyle;
							Before.Parent = Parent;
							if (Parent.dom != null)
							{
								var dom1 = new DOM();
								Before.dom = dom1;
								dom1.Draw = Before;
								Parent.dom.Childs.Add(dom1);
							}
							Before.UpdateDom((Obj)value);
						}
						break;
					case DName.after:
						if (value is string)
							value = ((Obj)Target).GetValue((string)value);

						if (value is Obj)
						{
							After = new DrObj();
							After.TextStyle = TextStyle;
							After.Parent = Parent;
							if (Parent.dom != null)
							{
								var dom = new DOM();
								After.dom = dom;
								dom.Draw = After;
								Parent.dom.Childs.Add(dom);
							}
							After.UpdateDom((Obj)value);
						}
						break;
					case DName.focus:
						var fmode = GetO(value);
						if (fmode != null)
						{
							// Saves the base style and base values before storing the mode, so
							// CheckMode can restore them later.
							ZinStyle = TextStyle.Clone();
							HasMode = true;
							CompareMode(fmode);
							Focus = fmode;
						}
						else
							Focus = null;
						break;
					case DName.name:
						Name = value.ToString();
						break;
					case DName.hover:
						var hmode = GetO(value);
						if (hmode != null)
						{
							{
								ZinStyle = TextStyle.Clone();
								HasMode = true;
								CompareMode(hmode);
								Hover = hmode;
								IsMouse = true;
								CanHit = true;
							}
						}
						else
						{
							// Clearing hover also sets IsMouse and CanHit to false.
							Hover = null;
							IsMouse = false;
							CanHit = false;
						}
						break;
					case DName.selectedstyle:
						var smode = GetO(value);
						if (smode != null)
						{
							ZinStyle = TextStyle.Clone();
							HasMode = true;
							CompareMode(smode);
							SelectedStyle = smode;
						}
						else
							SelectedStyle = null;
						break;
					case DName.scrollv:
						ScrollV = F.ToFloat(value);
						break;
					case DName.scrollh:
						ScrollH = F.ToFloat(value);
						break;
					case DName.animation:
						var ani = new Animation();
						// Builds an animation for this dom from the option object and registers
						// it.
						ani.Target = dom;
						var optionValue = GetO(value);
						ani.FromObj(optionValue);
						ani.Register();
						break;
					case DName.video:
						// Shows the result of F.GetFrame as the image when it is an Image.
						var fm = F.GetFrame(value.ToString(), 1);
						if (fm != null && fm is Image)
						{
							Img = (Image)fm;
							IsImage = true;

						}
						break;
					case DName.exist:
						dom.Exist(F.ToInt(value));
						break;
					case DName.freeze:
						IsFreeze = GetB(value);
						NoPaddingLeft = NoScroll = IsFreeze;
						// Each true value adds 2 to Zindex again, so 0 becomes 2 after one
						// application.
						if (IsFreeze)
							Zindex += 2;
						break;
					case DName.tree:
						if (value is Objs)
						{
							Layout = "down";
						}
						break;
				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine("Update " + key + ": " + ex.Message);
			}
		}

		/// <summary>
		/// A string containing '=' is run into a fresh Obj, any other string is looked up as a name
		/// in Target, an Obj is returned as is, and blanks or other values give null.
		/// </summary>
		protected Obj GetO(object value)
		{
			if (value is string)
			{
				string str2 = (string)value;
				if (str2.Trim().Length == 0)
					return null;
				if (str2.IndexOf('=') >= 0)
				{
					Obj p1 = new Obj();
					Fi.RunAll(str2, p1);
					return p1;
				}
				else
				{
					if (Target != null && Target is Obj)
					{
						var obj = ((Obj)Target).GetValue(str2);
						if (obj != null && obj is Obj)
						{
							return (Obj)obj;
						}
					}
				}
			}
			else if (value is Obj)
			{
				return (Obj)value;
			}
			return null;
		}
		/// <summary>
		/// Null and anything starting with "f" (any case) are false; everything else is true, so
		/// "0" and "no" count as true.
		/// </summary>
		protected bool GetB(object value)
		{
			if (value != null)
			{
				if (value.ToString().ToLower().StartsWith("f"))
					return false;
				else
					return true;
			}
			return false;
		}

		// switch(index) try img
		public void Tougle()
		{
			// Steps to the next image: with three entries and Index 2 the next index is 0.
			var ss = imgs.Split(',', ';');
			var v = (Index + 1) % ss.Length;
			Update("index", v);
		}
		/// <summary>
		/// Dates are rendered through F.ToDMY, booleans as lowercase "true"/"false", and null as
		/// empty text.
		/// </summary>
		public void ValueToText(object value)
		{
			if (value != null)
			{
				if (value is DateTime)
				{
					Text = F.ToDMY((DateTime)value);
				}
				else if (value is bool)
				{
					if (value.Equals(true))
						Text = "true";
					else
						Text = "false";
				}
				else
				{
					Text = value.ToString();
				}
				SetText(Text);
			}
			else
			{
				Text = "";
				SetText(Text);
			}
		}
		/// <summary>
		/// Reads the bound value into Value and text, rendering null as empty text; InialBind
		/// instead leaves the text alone when the value is null.
		/// </summary>
		public void LoadBind()
		{
			if (Bind == null)
				return;
			Value = Fi.Run(Bind, Target);
			ValueToText(Value);

		}
		public void InialBind()
		{
			if (Bind == null)
				return;
			Value = Fi.Run(Bind, Target);
			if (Value != null)
			{
				ValueToText(Value);
			}
		}
		/// <summary>
		/// Without a binding it only calls TryBind; otherwise it reads the old value first and,
		/// after a successful write into an Obj target whose ChangeMode is 0, sets ChangeMode to 2
		/// when the old value was null or differed.
		/// </summary>
		public void PushBind()
		{
			if (Bind == null)
			{
				TryBind();
				return;
			}
			object value1 = Fi.Run(Bind, Target);
			if (TryBind())
			{
				if (Target is Obj)
				{
					var obj = (Obj)Target;
					if (value1 == null || !value1.Equals(Value))
					{
						if (obj.ChangeMode == 0)
							obj.ChangeMode = 2;
					}
				}
			}
		}
		/// <summary>
		/// Converts Text to the type of the current Value, or to DataType when that is set, and
		/// writes it back through the binding; returns true when a value is written, and false on
		/// no binding or any exception.
		/// </summary>
		private bool TryBind()
		{
			try
			{
				if (Bind != null)
				{
					if (DataType == "")
					{
						if (Value != null)
						{
							object value = null;
							if (Value is int)
							{
								int n = 0;
								// Unparsable numbers become 0: "12a" writes 0.
								int.TryParse(Text, out n);
								value = n;
							}
							else if (Value is Single)
							{
								Single s = 0;
								Single.TryParse(Text, out s);
								value = s;
							}
							else if (Value is decimal)
							{
								decimal s = Convert.ToDecimal(0);
								decimal.TryParse(Text, out s);
								value = s;
							}
							else if (Value is bool)
							{
								// Text starting with "f" is false and anything else true; empty
								// text throws and the write is abandoned.
								if (Text.ToLower().Trim()[0] == 'f')
									value = false;
								else
									value = true;
							}
							else if (Value is DateTime)
							{
								// Three parts with a 4-digit first part read as year-month-day
								// ("2020-5-3"), otherwise day/month/year; two parts are day/month
								// in the current year, so "5/3" is 5 March.
								var ss = Text.Split('/', '-');
								if (ss.Length == 3)
								{
									if (ss[0].Trim().Length == 4)
									{
										value = new DateTime(int.Parse(ss[0]), int.Parse(ss[1]), int.Parse(ss[2]));
									}
									else
										value = new DateTime(int.Parse(ss[2]), int.Parse(ss[1]), int.Parse(ss[0]));
								}
								if (ss.Length == 2)
								{
									var d = DateTime.Today;
									value = new DateTime(d.Year, int.Parse(ss[1]), int.Parse(ss[0]));
								}
							}
							else
								value = Text;
							if (value != Fi.Run(Bind, Target))
							{

								Fi.SetValue(Target, Bind[0].Clone(), value);
								return true;
							}
						}
						else
						{
							// With no current value the raw Text is written.
							Fi.SetValue(Target, Bind[0].Clone(), Text);
							return true;
						}
					}
					else
					{
						object value = null;
						switch (DataType.ToLower())
						{
							case "date":
								var ss = Text.Split('/', '-');
								if (ss.Length == 3)
								{
									if (ss[0].Trim().Length == 4)
									{
										value = new DateTime(int.Parse(ss[0]), int.Parse(ss[1]), int.Parse(ss[2]));
									}
									else
										value = new DateTime(int.Parse(ss[2]), int.Parse(ss[1]), int.Parse(ss[0]));
								}
								if (ss.Length == 2)
								{
									var d = DateTime.Today;
									value = new DateTime(d.Year, int.Parse(ss[1]), int.Parse(ss[0]));
								}
								break;
							// "number" keeps int when the current value is an int and uses decimal
							// otherwise.
							case "number":
								if (Value != null && Value is int)
								{
									int s = 0;
									int.TryParse(Text, out s);
									value = s;
								}
								else
								{
									decimal s = Convert.ToDecimal(0);
									decimal.TryParse(Text, out s);
									value = s;
								}
								break;
						}

						if (value != Fi.Run(Bind, Target))
						{

							Fi.SetValue(Target, Bind[0].Clone(), value);
							return true;
						}
					}
				}
			}
			catch
			{
			}
			return false;
		}
		/// <summary>
		/// Applies each key through Update in stored order; order matters, since for example img
		/// derives a ratio only if width or height was set before it.
		/// </summary>
		public void Parser(Obj obj)
		{
			for (var i = 0; i < obj.Field.Keys.Count; i++)
			{
				var key = obj.Field.Keys[i].ToLower();
				if (key.Length > 0)
				{
					var v = obj.GetValue(key);
					Update(key, v);
				}
			}
		}

		/// <summary>
		/// Copies every key into the dom's values, not into this object's fields; UpdateDomNotNull
		/// copies only the keys the dom does not have yet.
		/// </summary>
		public void UpdateDom(Obj obj)
		{
			if (dom != null)
			{
				for (var i = 0; i < obj.Field.Keys.Count; i++)
				{
					var key = obj.Field.Keys[i].ToLower();
					if (key.Length > 0)
					{
						var v = obj.GetValue(key);
						dom.SetValue(key, v);
					}
				}
			}
		}

		public void UpdateDomNotNull(Obj obj)
		{
			if (dom != null)
			{
				for (var i = 0; i < obj.Field.Keys.Count; i++)
				{
					var key = obj.Field.Keys[i].ToLower();
					if (key.Length > 0)
					{
						var v = obj.GetValue(key);
						if (dom.GetValue(key) == null)
							dom.SetValue(key, v);
					}
				}
			}
		}

		 /// <summary>
		 /// "50%" gives Percent with unitValue 50 and number 0, "auto" gives Auto, other strings
		 /// are pixels (unparsable ones give 0), non-strings go through F.ToFloat, and null gives 0
		 /// pixels.
		 /// </summary>
		 public void SetValueType(object value, out float number, out Units unit, out float unitValue)
		{
			if (value != null)
			{
				if (value is string)
				{
					string v = (string)value;
					if (v.EndsWith("%"))
					{
						unit = Units.Percent;
						v = v.Replace("%", "");
						unitValue = 0;
						number = 0;
						float.TryParse(v, out unitValue);
					}
					else
					{
						switch (v)
						{
							case "auto":
								unit = Units.Auto;
								number = 0;
								unitValue = 0;
								break;
							case "weight":
								unit = Units.Weight;
								number = 0;
								float.TryParse(v, out unitValue);
								break;
							default:
								unit = Units.Pixel;
								unitValue = 0;
								float.TryParse(v, out number);
								break;
						}
					}
				}
				else
				{
					unit = Units.Pixel;
					number = F.ToFloat(value);
					unitValue = 0;
				}
			}
			else
			{
				number = 0;
				unit = Units.Pixel;
				unitValue = 0f;
			}
		}

		/// <summary>
		/// A container passes the text to its first child; otherwise all children are replaced by a
		/// single DrString laid out with the current font, and auto-sized, undocked objects take
		/// the text size plus padding.
		/// </summary>
		public void SetText(string text)
		{
			if (IsContainer && Childs.Count > 0)
			{
				Childs[0].SetText(text);
			}
			else
			{
				// try font size to fit height
				if (IsFontSizeAuto && Height > 0)
				{
					CalculateFont(text);
				}
				// Clears every child, not only an earlier text child.
				Childs.Clear();
				var h = new DrString();
				h.dom = new DOM();
				h.Parent = this;
				h.dom.Draw = h;
				h.BreakLine(text, TextStyle.TextFont);
				h.CalculateLinesSize(TextStyle.TextFont, 0);
				if (h.Height == 0f)
					h.Height = TextStyle.TextFont.Height;
				h.Arrange(LineHeight);//arrange height const by LineHeight
				h.CanHit = CanHit;
				h.DefaultCursor = DefaultCursor;
				h.WidthType = Units.Text;// 可以被文本推动
				h.HeightType = Units.Text;
				// The text child is hittable only when the object is editable, whatever CanHit was
				// copied just above.
				h.CanHit = (Edit.Length > 0);
				Childs.Add(h);
				if (WidthType == Units.None)
					WidthType = Units.Auto;
				// Dock DrObj is not automatic 
				if (WidthType == Units.Auto && Dock == Docks.None)
				{
					// An auto-width object grows to fit the text: text width 80 with padding 5 and
					// 5 gives Width 90; fixed or docked objects only size the text child.
					h.Width = h.TextWidth();
					Width = h.Width + PaddingLeft + PaddingRight;
				}
				else
				{
					h.Width = h.TextWidth();

				}
				if (HeightType == Units.None)
					HeightType = Units.Auto;
				// height and DrString are combine ,different from width 
				if (HeightType == Units.Auto && Dock == Docks.None)
				{
					// Empty text still reserves one font height so the box does not collapse.
					h.Height = h.TextHeight();
					if (h.Height == 0f)
						h.Height = TextStyle.TextFont.Height;
					Height = h.Height + PaddingTop + PaddingBottom;
				}
				else
				{
					h.Height = h.TextHeight();
				}

				// Centre alignment lays out within the text's own width, while right alignment
				// uses the inner width.
				if (TextAlign == TextAlignType.Center)
				{
					h.ArrangeCenter(h.Width);
				}
				else if (TextAlign == TextAlignType.Right)
				{
					h.ArrangeRight(InnerWidth);
				}

				if (IsTextWithColor)
				{
					TextStyle.ColorsMap = DrawEx.FormatColor(text);
				}
			}
		}

		/// <summary>
		/// Later tokens override earlier ones; "none" clears both horizontal and vertical
		/// alignment.
		/// </summary>
		private void SetAlign(string content)
		{
			string[] ss = content.ToLower().Split(' ', ',', ';');
			foreach (string s in ss)
			{
				switch (s)
				{
					case "center":
						TextAlign = TextAlignType.Center;
						break;
					case "left":
						TextAlign = TextAlignType.Left;
						break;
					case "right":
						TextAlign = TextAlignType.Right;
						break;
					case "none":
						TextAlign = TextAlignType.None;
						AlignV = AlignType.None;
						break;
					case "top":
						AlignV = AlignType.Top;
						break;
					case "middle":
						AlignV = AlignType.Middle;
						break;
					case "bottom":
						AlignV = AlignType.Bottom;
						break;
					default:
						break;
				}
			}
		}
		/// <summary>
		/// Flows visible, vertically free children without a Position into lines that break after
		/// any IsNewLine child, aligns them on a common bottom or font baseline, and places them
		/// left to right with Space between.
		/// </summary>
		public void ArrangeDefault()
		{
			float x = 0f, y = 0f, h1 = 0f, h0 = LineHeight;
			float w2 = InnerWidth;
			List<List<DrObj>> lines = new List<List<DrObj>>();
			List<DrObj> lineBegin = new List<DrObj>();
			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.IsFreeV && drchild.Position.Length == 0)
				{
					if (drchild.IsNewLine)
					{
						lines.Add(lineBegin);
						lineBegin.Add(drchild);
						lineBegin = new List<DrObj>();
					}
					else
					{
						lineBegin.Add(drchild);
					}
				}
			}
			lines.Add(lineBegin);
			foreach (var line in lines)
			{
				h0 = LineHeight;
				h1 = 0f;
				x = 0f;
				float w1 = 0f;
				foreach (var drchild in line)
				{
					if (drchild.IsBaseLine)
					{
						Font f = drchild.TextStyle.TextFont;
						// h0 is the line height (at least LineHeight) and h1 the alignment line:
						// heights 20 and 30 with no margins give h0 = h1 = 30, so the 20-high
						// child gets AnchorY = 0 - 20 + 30 = 10.
						h0 = Math.Max(h0, drchild.OutterHeight);
						h1 = Math.Max(h1, DrawEx.BaseLine(f) + drchild.MarginTop + drchild.PaddingTop);
					}
					else
					{
						float z = drchild.OutterHeight;
						h0 = Math.Max(h0, z);
						h1 = Math.Max(h1, z);
					}
				}
				foreach (var drchild in line)
				{
					if (drchild.IsBaseLine)
					{
						Font f = drchild.TextStyle.TextFont;
						drchild.AnchorY = y - DrawEx.BaseLine(f) + h1 - drchild.MarginBottom - drchild.PaddingTop;
					}
					else
						drchild.AnchorY = y - drchild.Height + h1 - drchild.MarginBottom;
					if (drchild.IsFreeH)
					{
						drchild.AnchorX = x + drchild.MarginLeft;
						x += drchild.OutterWidth + Space;
						w1 += drchild.OutterWidth + Space;
					}
				}
				// The used width w1 also counts the Space after the last child; with inner width
				// 200 and w1 150, centring shifts the line by 25 and right alignment by 50.
				if (TextAlign == TextAlignType.Center)
				{
					float w0 = (w2 - w1) / 2;
					foreach (var drchild in line)
					{
						if (drchild.IsFreeH)
						{
							drchild.AnchorX += w0;
						}
					}
				}
				if (TextAlign == TextAlignType.Right)
				{
					float w0 = (w2 - w1);
					foreach (var drchild in line)
					{
						if (drchild.IsFreeH)
						{
							drchild.AnchorX += w0;
						}
					}
				}
				y += h0 + LineSpace;
			}
		}
		/// <summary>
		/// Same flow as ArrangeDefault but also skips docked children and writes Top/Left alongside
		/// AnchorY/AnchorX.
		/// </summary>
		public void ArrangeLine()
		{

			float x = 0f, y = 0f, h1 = 0f, h0 = LineHeight;
			List<DrObj> child2 = new List<DrObj>();
			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.IsFreeV && drchild.Position.Length == 0 && drchild.Dock == Docks.None)
				{
					child2.Add(drchild);
				}
			}
			List<DrObj> lineBegin = new List<DrObj>();
			List<List<DrObj>> lines = new List<List<DrObj>>();
			float w = InnerWidth;
			foreach (DrObj drchild in child2)
			{
				if (drchild.IsFreeV)
				{
					if (drchild.IsNewLine)
					{
						lines.Add(lineBegin);
						lineBegin.Add(drchild);
						lineBegin = new List<DrObj>();
					}
					else
					{
						lineBegin.Add(drchild);
					}
				}
			}
			lines.Add(lineBegin);
			float w2 = 0f;
			foreach (var line in lines)
			{
				h0 = LineHeight;
				h1 = 0f;
				x = 0f;
				w2 = 0f;
				foreach (var drchild in line)
				{
					if (drchild.IsBaseLine)
					{
						Font f = drchild.TextStyle.TextFont;
						h0 = Math.Max(h0, drchild.Height + drchild.MarginTop + drchild.MarginBottom);
						h1 = Math.Max(h1, DrawEx.BaseLine(f) + drchild.MarginTop + drchild.PaddingTop);
					}
					else
					{
						float z = drchild.Height + drchild.MarginTop + drchild.MarginBottom;
						h0 = Math.Max(h0, z);
						h1 = Math.Max(h1, z);
					}
				}
				foreach (var drchild in line)
				{
					if (drchild.IsBaseLine)
					{
						Font f = drchild.TextStyle.TextFont;
						drchild.AnchorY = drchild.Top = y - DrawEx.BaseLine(f) + h1 - drchild.MarginBottom - drchild.PaddingTop;
					}
					else
						drchild.AnchorY = drchild.Top = y - drchild.Height + h1 - drchild.MarginBottom;
					if (drchild.IsFreeH)
					{
						drchild.AnchorX = drchild.Left = x + drchild.MarginLeft;
						x += drchild.Width + drchild.MarginLeft + drchild.MarginRight + Space;
						w2 += drchild.Width + drchild.MarginLeft + drchild.MarginRight + Space;
					}
				}
				if (TextAlign == TextAlignType.Center)
				{
					float h22 = (w - w2) / 2;
					foreach (var drchild in line)
					{
						if (drchild.IsFreeH)
						{
							drchild.AnchorX = drchild.Left += h22;
						}
					}
				}
				if (TextAlign == TextAlignType.Right)
				{
					float h22 = (w - w2);
					foreach (var drchild in line)
					{
						if (drchild.IsFreeH)
						{
							drchild.AnchorX = drchild.Left = drchild.Left + h22;
						}
					}
				}
				y += h0 + LineSpace;
			}
		}

		/// <summary>
		/// Flows children into top-aligned lines; with IsWrap a child that would pass the inner
		/// width starts a new line: inner width 100, children 40 wide and Space 10 fit two per
		/// line, since the third would end at 140.
		/// </summary>
		public void ArrangeLineTop()
		{
			float x = 0f, y = 0f, h1 = 0f, h0 = LineHeight;
			List<DrObj> child2 = new List<DrObj>();
			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.IsFreeV && drchild.Position.Length == 0)
				{
					child2.Add(drchild);
				}
			}
			List<DrObj> lineBegin = new List<DrObj>();
			List<List<DrObj>> lines = new List<List<DrObj>>();
			float w = InnerWidth;
			if (!IsWrap)
			{
				foreach (DrObj drchild in child2)
				{
					if (drchild.IsFreeV)
					{
						if (drchild.IsNewLine)
						{
							lines.Add(lineBegin);
							lineBegin.Add(drchild);
							lineBegin = new List<DrObj>();
						}
						else
						{
							lineBegin.Add(drchild);
						}
					}
				}
				lines.Add(lineBegin);
			}
			else
			{
				x = 0f;
				foreach (DrObj drchild in child2)
				{
					if (drchild.IsFreeV)
					{
						if (drchild.IsNewLine)
						{
							lines.Add(lineBegin);
							lineBegin.Add(drchild);
							lineBegin = new List<DrObj>();
							x = drchild.Width + drchild.MarginLeft + drchild.MarginRight + Space;

						}
						else if (x + drchild.Width + drchild.MarginLeft + drchild.MarginRight > w)
						{
							if (lineBegin.Count > 0)
								lines.Add(lineBegin);
							lineBegin = new List<DrObj>();
							lineBegin.Add(drchild);
							x = drchild.Width + drchild.MarginLeft + drchild.MarginRight + Space;
						}
						else
						{
							lineBegin.Add(drchild);
							x += drchild.Width + drchild.MarginLeft + drchild.MarginRight + Space;
						}
					}
				}
				lines.Add(lineBegin);
			}
			float w2 = 0f;
			foreach (var line in lines)
			{
				h0 = LineHeight;
				h1 = 0f;
				x = 0f;
				w2 = 0f;
				foreach (var drchild in line)
				{
					float z = drchild.Height + drchild.MarginTop + drchild.MarginBottom;
					h0 = Math.Max(h0, z);
					h1 = Math.Max(h1, z);
				}
				foreach (var drchild in line)
				{
					drchild.AnchorY = drchild.Top = y;
					if (drchild.IsFreeH)
					{
						drchild.AnchorX = drchild.Left = x + drchild.MarginLeft;
						x += drchild.Width + drchild.MarginLeft + drchild.MarginRight + Space;
						w2 += drchild.Width + drchild.MarginLeft + drchild.MarginRight + Space;
					}
				}
				if (TextAlign == TextAlignType.Center)
				{
					float h22 = (w - w2) / 2;
					foreach (var drchild in line)
					{
						if (drchild.IsFreeH)
						{
							drchild.AnchorX = drchild.Left += h22;
						}
					}
				}
				if (TextAlign == TextAlignType.Right)
				{
					float h22 = (w - w2);
					foreach (var drchild in line)
					{
						if (drchild.IsFreeH)
						{
							drchild.AnchorX = drchild.Left = drchild.Left + h22;
						}
					}
				}

				y += h0 + LineSpace;
			}
		}

		/// <summary>
		/// Equal-width grid sized from the first child's MinWidth: inner width 300, MinWidth 90 and
		/// Space 10 give floor(300/100) = 3 columns, each child 93 wide (round(310/3 - 10)), and a
		/// new line after every third child.
		/// </summary>
		private void ArrangeLineA()
		{
			float x = 0f, y = 0f, h1 = 0f, h0 = LineHeight;
			List<DrObj> child2 = new List<DrObj>();
			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.IsFreeV && drchild.Position.Length == 0)
				{
					child2.Add(drchild);
				}
			}
			// Nothing is arranged when there are no children or the inner width is negative.
			if (child2.Count == 0 || InnerWidth < 0f) return;
			List<DrObj> lineBegin = new List<DrObj>();
			List<List<DrObj>> lines = new List<List<DrObj>>();
			float w = InnerWidth;
			float wfirst = child2[0].MinWidth;
			int max = (int)Math.Max(1, Math.Floor(w / (wfirst + Space)));
			float wnew = (float)Math.Round((w + Space) / max - Space);
			foreach (DrObj drchild in child2)
			{
				if (drchild.IsFreeV)
				{
					drchild.Width = wnew;
					if (drchild.IsNewLine || lineBegin.Count + 1 == max)
					{
						lines.Add(lineBegin);
						lineBegin.Add(drchild);
						lineBegin = new List<DrObj>();
					}
					else
					{
						lineBegin.Add(drchild);
					}
				}
			}
			lines.Add(lineBegin);
			float w2 = 0f;
			foreach (var line in lines)
			{
				h0 = LineHeight;
				h1 = 0f;
				x = 0f;
				w2 = 0f;
				foreach (var drchild in line)
				{
					float z = drchild.Height + drchild.MarginTop + drchild.MarginBottom;
					h0 = Math.Max(h0, z);
					h1 = Math.Max(h1, z);
				}
				foreach (var drchild in line)
				{
					drchild.AnchorY = drchild.Top = y;
					if (drchild.IsFreeH)
					{
						drchild.AnchorX = drchild.Left = x + drchild.MarginLeft;
						x += drchild.Width + drchild.MarginLeft + drchild.MarginRight + Space;
						w2 += drchild.Width + drchild.MarginLeft + drchild.MarginRight + Space;
					}
				}
				if (TextAlign == TextAlignType.Center)
				{
					float h22 = (w - w2) / 2;
					foreach (var drchild in line)
					{
						if (drchild.IsFreeH)
						{
							drchild.AnchorX = drchild.Left += h22;
						}
					}
				}
				if (TextAlign == TextAlignType.Right)
				{
					float h22 = (w - w2);
					foreach (var drchild in line)
					{
						if (drchild.IsFreeH)
						{
							drchild.AnchorX = drchild.Left += h22;
						}
					}
				}
				y += h0 + LineSpace;
			}
		}

		/// <summary>
		/// Shrinks each child to its content, stacks them with LineSpace, gives all of them the
		/// widest width (at least MinWidth minus padding), and then sets this object's height from
		/// the stack.
		/// </summary>
		private void ArrangeColumn()
		{
			float y = 0f;
			float w = Math.Max(0, MinWidth - PaddingLeft - PaddingRight);
			List<DrObj> child2 = new List<DrObj>();
			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.IsFreeV && drchild.Position.Length == 0)
				{
					child2.Add(drchild);
				}
			}
			foreach (DrObj drchild in child2)
			{
				drchild.Width = drchild.WidthBound() + drchild.PaddingLeft + drchild.PaddingRight;
				drchild.Height = drchild.HeightBound() + drchild.PaddingTop + drchild.PaddingBottom;
				if (drchild.IsFreeV)
				{
					drchild.AnchorY = drchild.Top = y;
					y += drchild.Height + LineSpace;
					w = Math.Max(w, drchild.Width);
				}
			}
			foreach (DrObj drchild in child2)
			{
				if (drchild.IsFreeV)
				{
					drchild.Width = w;
				}
			}
			Height = HeightBound() + PaddingBottom + PaddingTop;

		}
		/// <summary>
		/// Assigns running Top values: heights 20 and 30 with LineSpace 5 give Top 0 and 25.
		/// </summary>
		private void ArrangeDown()
		{
			float y = 0f;
			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.IsFreeV && drchild.Position.Length == 0)
				{
					drchild.Top = y;
					y += drchild.Height + LineSpace;
				}
			}
		}
		/// <summary>
		/// Assigns running Left values separated by Space.
		/// </summary>
		private void ArrangeRight()
		{
			float x = 0f;
			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.IsFreeH && drchild.Position.Length == 0)
				{
					drchild.Left = x;
					x += drchild.Width + Space;
				}
			}
		}
		/// <summary>
		/// Puts free, non-container, scrolling children side by side, skipping text children that
		/// are just "\n", sets each vertically free child's Top to minus its Shoes, and lets
		/// PaddingFix centre boxed content against LineHeight.
		/// </summary>
		private void ArrangeRow()
		{
			float x = 0f;
			float w = 0f;
			float h = LineHeight;
			List<DrObj> child2 = new List<DrObj>();
			foreach (DrObj drchild in Childs)
			{
				if (drchild.IsVisible && drchild.IsFreeH && !drchild.IsContainer && !drchild.NoScroll)
				{
					if (!drchild.IsText || !(drchild.Text == "\n"))
					{
						drchild.Left = x;
						x += drchild.Width + Space;
					}
				}
				if (drchild.IsFreeV)
				{
					if (!drchild.IsText || !(drchild.Text == "\n"))
					{
						drchild.Top = -drchild.Shoes;
					}
				}
			}
			w = Math.Max(w, x);
			if (IsBox)
				PaddingFix(h);
		}
		/// <summary>
		/// Header, content and footer from the first three children: inner height 500, header 50
		/// and footer 40 give content Top 50, footer Top 460 and content height 410; any further
		/// children are left untouched.
		/// </summary>
		private void ArrangeHBF()
		{
			if (Childs.Count >= 3)
			{
				var h = Childs[0];
				var c = Childs[1];
				var f = Childs[2];
				h.Top = 0f;
				c.Top = h.Height;
				f.Top = InnerHeight - f.Height;
				c.Height = f.Top - c.Top;
				h.Width = InnerWidth;
				c.Width = InnerWidth;
				f.Width = InnerWidth;
			}
		}
		/// <summary>
		/// Two-part variant: the first child fills the space above the footer.
		/// </summary>
		private void ArrangeBF()
		{
			if (Childs.Count >= 2)
			{
				var c = Childs[0];
				var f = Childs[1];
				c.Top = 0f;
				f.Top = InnerHeight - f.Height;
				c.Height = f.Top - c.Top;
				c.Width = InnerWidth;
				f.Width = InnerWidth;
			}
		}

		/// <summary>
		/// Replaces the font with one of the same family whose size DrawEx.CalculateFontSize picks
		/// for the inner box; the TextStyle is changed in place, so objects sharing it see the new
		/// font too.
		/// </summary>
		private void CalculateFont(string text)
		{
			TextStyle.TextFont = new Font(TextStyle.TextFont.Name, DrawEx.CalculateFontSize(text, TextStyle.TextFont, InnerHeight, InnerWidth, LineSpace));
		}
		/// <summary>
		/// Maps case-insensitive cursor names and aliases to Windows Forms cursors; unknown names
		/// give the default cursor.
		/// </summary>
		private Cursor GetCursor(string cursor)
		{
			switch (cursor.ToLower())
			{
				case "hand":
					return Cursors.Hand;
				case "ibeam":
				case "text":
					return Cursors.IBeam;
				case "vsplit":
					return Cursors.VSplit;
				case "hsplit":
					return Cursors.HSplit;
				case "move":
				case "sizeall":
					return Cursors.SizeAll;
				case "nesw":
				case "sizenesw":
					return Cursors.SizeNESW;
				case "nwse":
				case "sizenwse":
					return Cursors.SizeNWSE;
				case "ns":
				case "sizens":
				case "height":
					return Cursors.SizeNS;
				case "we":
				case "sizewe":
				case "width":
					return Cursors.SizeWE;
				case "up":
				case "uparrow":
					return Cursors.UpArrow;
				case "wait":
				case "waitcursor":
					return Cursors.WaitCursor;
				case "help":
					return Cursors.Help;
				case "cross":
					return Cursors.Cross;
				case "arrow":
					return Cursors.Arrow;
				default:
					return Cursors.Default;
			}
		}
		/// <summary>
		/// Moves content down by changing PaddingTop: Middle with Height 40 and h 27 passes
		/// (40-27)/2 = 6.5 to F.FloatRound, Bottom passes 13; other alignments leave padding alone.
		/// </summary>
		private void PaddingFix(float h)
		{
			switch (AlignV)
			{

				case AlignType.Middle:
					PaddingTop = F.FloatRound((Height - h) / 2f);
					break;
				case AlignType.Bottom:
					PaddingTop = F.FloatRound(Height - h);
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// Builds the outline at local origin (0,0) with size Width×Height; CalculateLocation moves
		/// it into place. With a radius, an unlisted shape name leaves Path as it was; without one,
		/// "path" needs PathSVG to have been loaded.
		/// </summary>
		public void BuildShape()
		{
			if (BorderRadius != 0)
			{
				if (Shape == null || Shape.Length == 0)
				{
					Path = new GraphicsPath();
					ShapeBuilder.Rounded(Path, new RectangleF(0, 0, Width, Height), (int)BorderRadius,BorderWidth);
				}
				else
					switch (Shape.ToLower())
					{
						case "roundtop":
							Path = new GraphicsPath();
							ShapeBuilder.RoundedTop(Path, new RectangleF(0, 0, Width, Height), (int)BorderRadius);
							break;
						case "roundbottom":
							Path = new GraphicsPath();
							ShapeBuilder.RoundedBottom(Path, new RectangleF(0, 0, Width, Height), (int)BorderRadius);
							break;
						default:
							break;
					}
			}
			else
			{

				if (Shape == null || Shape.Length == 0)
				{
					Path = new GraphicsPath();
					Path.AddRectangle(new RectangleF(0, 0, Width, Height));
				}
				else
					switch (Shape.ToLower())
					{
						case "circle":
							Path = new GraphicsPath();
							Path.AddEllipse(new RectangleF(0, 0, Width, Height));
							break;
						case "line":
							Path = new GraphicsPath();
							Path.AddLine(0, Height / 2, Width, Height / 2);
							break;
						case "path":
							Path = (GraphicsPath)PathSVG.Clone();
							break;
						default:
							break;

					}
			}
		}
		/// <summary>
		/// Reads the SVG through Cache; a four-part viewBox such as "0 0 24 24" sets the path size
		/// used for scaling, and only an SVG with exactly one top-level child gets its first path's
		/// "d" outline and switches Shape to "path".
		/// </summary>
		public void LoadSVG(string filename)
		{
			var io = Cache.GetFile(filename);
			if (io.IsExists())
			{
				var content = io.Text();
				var svg = new DOM();
				svg.ParserHTML1(content);
				var viewBox = svg.GetValue("viewBox");
				if (viewBox != null)
				{
					var parts = viewBox.ToString().Trim().Split(' ');
					if (parts.Length == 4)
					{
						PathWidth = F.StringToFloat(parts[2]);
						PathHeight = F.StringToFloat(parts[3]);
					}
				}
				if (svg.Childs.Count == 1)
				{
					var g = (DOM)svg.Childs[0];
					var lst = g.GetByTag("path");
					if (lst.Count > 0)
					{
						var first = lst[0];
						PathSVG = ShapeBuilder.SVGPath(first.GetValue("d").ToString());
					}
					Shape = "path";
				}
			}
		}

		public Brush BrushMake(string colors, RectangleF rect)
		{
			return BrushMake(colors, rect, null);
		}
		/// <summary>
		/// Builds a linear gradient from "angle,color pos,color..." where the angle is optional:
		/// "45,red,blue" uses 45 degrees. Colours without a position are spaced evenly (three give
		/// 0, 0.5, 1), "yellow 30" sits at 0.3, and the first and last positions are forced to 0
		/// and 1.
		/// </summary>
		public Brush BrushMake(string colors, RectangleF rect, GraphicsPath gp)
		{
			string[] parts = colors.Split(',');
			float angle = 0f;
			if (F.IsNumberString(parts[0]))
			{
				angle = float.Parse(parts[0]);
				string parts1 = colors.Substring(colors.IndexOf(',') + 1);
				parts = parts1.Split(',');
			}
			var fillBrush = new LinearGradientBrush(rect, Color.Blue, Color.White, angle);
			var blend = new ColorBlend();
			var cls = new Color[parts.Length];
			var pos = new float[parts.Length];
			for (int i = 0; i < parts.Length; i++)
			{
				var color = parts[i];
				var parts1 = color.Split(' ');
				cls[i] = F.ToColor(parts1[0]);
				if (parts1.Length == 1)
				{
					pos[i] = (float)i / (float)(parts.Length - 1);
				}
				else
				{
					pos[i] = Convert.ToSingle(parts1[1]) / 100f;
				}
			}
			blend.Colors = cls;
			pos[0] = 0;
			pos[pos.Length - 1] = 1;
			blend.Positions = pos;
			fillBrush.InterpolationColors = blend;
			return fillBrush;
		}

		/// <summary>
		/// Unknown or empty styles give a solid line.
		/// </summary>
		public void SetDash(Pen p, string style)
		{
			switch (style.ToLower())
			{
				case "dot":
					p.DashStyle = DashStyle.Dot;
					break;
				case "dash":
					p.DashStyle = DashStyle.Dash;
					break;
				case "dashdot":
					p.DashStyle = DashStyle.DashDot;
					break;
				case "dashdotdot":
					p.DashStyle = DashStyle.DashDotDot;
					break;
				default:
					p.DashStyle = DashStyle.Solid;
					break;
			}
		}

		/// <summary>
		/// Case-insensitive; unknown names give Docks.None.
		/// </summary>
		public Docks SetDock(string dock)
		{
			switch (dock.ToLower())
			{
				case "fill":
					return Docks.Fill;
				case "left":
					return Docks.Left;
				case "right":
					return Docks.Right;
				case "top":
					return Docks.Top;
				case "bottom":
					return Docks.Bottom;
				default:
					return Docks.None;
			}
		}

		/// <summary>
		/// Text summary of tag (or Name), position, size, padding, set anchors, fill, border and
		/// text; it reads dom and TextStyle and needs dom to be set.
		/// </summary>
		public override string ToString()
		{
			var s = dom.Tag;
			if (s.Length == 0)
				s = Name;
			s += " " + X + "," + Y + " " + Width + "x" + Height;
			s += " [" + PaddingLeft + " "+ PaddingTop + " "+ PaddingRight + " "+ PaddingBottom+"]";
			if (IsLeft)
				s += " Left=" + Left;
			if (IsRight)
				s += " Right=" + Right;
			if (IsCenter)
				s += " Center=" + Center;
			if (IsFillColor)
				s += " Fill=" + dom.GetValue("fill");
			if (IsBorder)
				s += " Border=" + dom.GetValue("border");
			if (Text.Length > 0)
				s += " Fsize=" + TextStyle.FontSize + " Text=" + Text;
			return s;
		}

		/// <summary>
		/// Scroll range is content size minus inner size, never negative: HeightBound 800 with
		/// inner height 500 gives 300; a zero range disables the thumb and resets thumb and offset
		/// to 0.
		/// </summary>
		public void CalculateScrollMax()
		{
			{
				ScrollHMax = Math.Max(0f, WidthBound() - InnerWidth);
				ScrollVMax = Math.Max(0f, HeightBound() - InnerHeight);
				if (scrV != null)
				{
					scrV.IsDisable = ScrollVMax == 0;
					if(scrV.IsDisable)
					{
						scrV.Top = 0f;
						ScrollV = 0;
					}
				}
				if (scrH != null)
				{
					scrH.IsDisable = ScrollHMax == 0f;
					if (scrH.IsDisable)
					{
						scrH.Left = 0f;
						ScrollH = 0;
					}
				}
			}
		}
		/// <summary>
		/// Adds delta and clamps the offset to 0..range, then places the thumb proportionally:
		/// offset 150 of 300 on a 200-wide track with a 40-wide thumb gives Left 80.
		/// </summary>
		public void DoScrollH(float delta)
		{
			float wmax = WidthBound() - InnerWidth;
			if (wmax > 0f)
			{
				ScrollHMax = wmax;
				ScrollH += delta;
				if (ScrollH > wmax)
				{
					ScrollH = wmax;
				}
				else if (ScrollH < 0f)
				{
					ScrollH = 0f;
				}
				if (scrH != null)
				{
					scrH.Left = ScrollH / wmax * (scrH.Parent.Width - scrH.Width);

				}
			}
			else
			{
				ScrollHMax = 0f;
				ScrollH = 0f;
				if (scrH != null)
				{
					scrH.Left = 0f;
				}
			}
		}

		/// <summary>
		/// Sets the offset as a fraction of the range (0.25 of 400 gives 100) without moving the
		/// thumb; the thumb is reset only when there is nothing to scroll.
		/// </summary>
		public void SetScrollH(float per)
		{
			float wmax = WidthBound() - InnerWidth;
			if (wmax > 0f)
			{
				ScrollHMax = wmax;
				ScrollH = per * wmax;
			}
			else
			{
				ScrollH = 0f;
				ScrollHMax = 0f;
				if (scrH != null)
				{
					scrH.Left = 0f;
				}
			}
		}
		/// <summary>
		/// Places this object as a fraction of the free width in its parent: inner width 300, Width
		/// 60 and per 0.5 give 120, written to Left or AnchorX, whichever governs.
		/// </summary>
		public void SetH(float per)
		{
			if (IsLeft)
				Left = per * (Parent.InnerWidth - Width);
			else
				AnchorX = per * (Parent.InnerWidth - Width);
		}

		/// <summary>
		/// Vertical counterpart of DoScrollH with the same clamping and thumb placement.
		/// </summary>
		public void DoScrollV(float delta)
		{
			{
				float hmax = HeightBound() - InnerHeight;
				if (hmax > 0f)
				{
					ScrollVMax = hmax;
					ScrollV += delta;
					if (ScrollV > hmax)
					{
						ScrollV = hmax;
					}
					else if (ScrollV < 0f)
					{
						ScrollV = 0f;
					}
					if (scrV != null)
					{
						scrV.Top = ScrollV / hmax * (scrV.Parent.Height - scrV.Height);

					}
				}
				else
				{
					ScrollV = 0f;
					ScrollVMax = 0f;
					if (scrV != null)
					{
						scrV.Top = 0f;
					}
				}
			}
		}

		/// <summary>
		/// Vertical counterpart of SetScrollH; it never touches the thumb.
		/// </summary>
		public void SetScrollV(float per)
		{
			float hmax = HeightBound() - InnerHeight;
			if (hmax > 0f)
			{
				ScrollVMax = hmax;
				ScrollV = per * hmax;
			}
			else
			{
				ScrollV = 0f;
				ScrollVMax = 0f;
			}
		}
		/// <summary>
		/// Vertical counterpart of SetH, writing Top or AnchorY.
		/// </summary>
		public void SetV(float per)
		{
			if (IsTop)
				Top = per * (Parent.InnerHeight - Height);
			else
				AnchorY = per * (Parent.InnerHeight - Height);
		}
		/// <summary>
		/// Scrolls the parent just enough to show this object, on each axis only when the parent's
		/// inner size exceeds 50 and it can scroll: ScrollV 100, inner height 200, YY 350 and
		/// Height 20 end at 370 &gt; 300, so ScrollV becomes 170.
		/// </summary>
		public void ScrollAuto()
		{
			if (Parent != null)
			{
				if (Parent.InnerWidth > 50)
				{
					if (Parent.ScrollHMax > 0)
					{
						if (XX < Parent.ScrollH)
						{
							Parent.ScrollH = XX;
						}
						else if (XX + Width > Parent.ScrollH + Parent.InnerWidth)
						{
							Parent.ScrollH = XX + Width - Parent.InnerWidth;
						}
					}
				}
				if (Parent.InnerHeight > 50)
				{
					if (Parent.ScrollVMax > 0)
					{
						if (YY < Parent.ScrollV)
						{
							Parent.ScrollV = YY;
						}
						else if (YY + Height > Parent.ScrollV + Parent.InnerHeight)
						{
							Parent.ScrollV = YY + Height - Parent.InnerHeight;
						}
					}
				}
			}
		}
		/// <summary>
		/// New child sharing this object's TextStyle and Target, with its own DOM linked back to
		/// it; it is not added to Childs.
		/// </summary>
		public DrObj NewChild()
		{
			var drchild = new DrObj();
			drchild.dom = new DOM();
			drchild.Parent = this;
			drchild.TextStyle = TextStyle;
			drchild.Target = Target;
			drchild.dom.Draw = drchild;
			return drchild;
		}
		/// <summary>
		/// Parses the markup into a separate DOM and hands it with the new child to DrChild on the
		/// child's dom.
		/// </summary>
		public DrObj NewChild(string domcontent)
		{
			var drchild = NewChild();
			var domchild = new DOM();
			domchild.ParserBody(domcontent);
			drchild.dom.DrChild(drchild, domchild);
			return drchild;
		}

		public void NewContainer()
		{
		}
		/// <summary>
		/// Resets font and brushes on the current TextStyle object in place, so every object
		/// sharing it changes as well.
		/// </summary>
		public Font DefaultFont()
		{
			TextStyle.TextFont = new Font("Tahoma", 11f);
			TextStyle.TextBrush = new SolidBrush(Color.Black);
			TextStyle.HolderBrush = new SolidBrush(Color.Gray);
			TextStyle.FillBackColor = new SolidBrush(F.ToColor("#500099ff"));
			TextStyle.Colors = F.ToBrushs("Black,#A31515,Green,Red,#1B65D2,#2CBB93,Orange");
			return TextStyle.TextFont;
		}

		/// <summary>
		/// Size types default to Auto; the percent values default to 100.
		/// </summary>
		public Units WidthType = Units.Auto;
		public float WidthValue = 100f;
		public Units HeightType = Units.Auto;
		public float HeightValue = 100f;

		DrUnit BorderRadiusU = new DrUnit();

		/// <summary>
		/// Hidden objects are skipped by layout measuring, location, drawing and hit testing.
		/// </summary>
		public bool IsVisible = true;
		/// <summary>
		/// List order is paint order and reverse hit-test order; Sort reorders it by Zindex.
		/// </summary>
		public List<DrObj> Childs = new List<DrObj>();
		public TextStyle TextStyle = new TextStyle();
		public string Position = "";

		public string Shape = "";


		public int Tab = -1;
		/// <summary>
		/// Clipping is on by default, so children are cut to this object's bounds.
		/// </summary>
		public bool IsClip = true;
		public float BorderWidth = 1f;
		/// <summary>
		/// With BorderSizing on, rectangle borders are drawn BorderWidth smaller so the stroke
		/// stays inside the box.
		/// </summary>
		public bool BorderSizing = true;
		public string Dash = "";

		public string Name = "";
		public string PlaceHolder = "";
		public string Expression = "";
		public string Expression1 = "";
		public string Style1 = "";
		public string Format = "";
		public string Edit = "";
		public bool IsMultiline = true;

		public string BindName = "";
		public string DataType = "";
		/// <summary>
		/// Minimum line height used by the line arrangers and the content height ArrangeRow passes
		/// to PaddingFix.
		/// </summary>
		public float LineHeight = 27f;
		public bool ScrollVAuto = true;
		public bool ScrollHAuto = true;
		string gifname = "";
		string ImgLink = "";
		public string imgs = "";

		public Cursor DefaultCursor = Cursors.Default;
		public string Layout = "";
		public AlignType AlignV = AlignType.None;
		public TextAlignType TextAlign = TextAlignType.None;

		public float ZoomX = 100f;
		public float ZoomY = 100f;
		public int RowIndex = -1;
	}
}
