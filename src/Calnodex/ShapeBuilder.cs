/*
 * Builds the outlines used by the drawing code: rounded rectangles (all corners, top corners only
 * or bottom corners only), a GraphicsPath from SVG path data, and a gradient tile for the shadow
 * of a shaped element.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace Calnodex
{
    public static class ShapeBuilder
    {
        // Adds a rectangle with all four corners rounded by radius to path.
        public static void Rounded(GraphicsPath path, RectangleF rect, int radius)
        {
            Rounded(path, rect, radius, 0f);
        }

        // The border is drawn centred on the outline, so the outline is inset by half the border
        // width to keep the whole border inside rect.
        public static void Rounded(GraphicsPath path, RectangleF rect, int radius, float borderWidth)
        {
            float inset = borderWidth / 2f;
            RectangleF r = new RectangleF(rect.X + inset, rect.Y + inset, rect.Width - borderWidth, rect.Height - borderWidth);
            float d = LimitDiameter(r, radius);
            if (d <= 0f)
            {
                path.AddRectangle(r);
                return;
            }
            path.StartFigure();
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
        }

        // Rounds the two top corners; the bottom edge stays square.
        public static void RoundedTop(GraphicsPath path, RectangleF rect, int radius)
        {
            float d = LimitDiameter(rect, radius);
            if (d <= 0f)
            {
                path.AddRectangle(rect);
                return;
            }
            path.StartFigure();
            path.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
            path.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
            path.AddLine(rect.Right, rect.Y + d / 2f, rect.Right, rect.Bottom);
            path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
            path.CloseFigure();
        }

        // Rounds the two bottom corners; the top edge stays square.
        public static void RoundedBottom(GraphicsPath path, RectangleF rect, int radius)
        {
            float d = LimitDiameter(rect, radius);
            if (d <= 0f)
            {
                path.AddRectangle(rect);
                return;
            }
            path.StartFigure();
            path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
            path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
            path.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
        }

        // The corner diameter may not exceed the shorter side, so a large radius gives a capsule.
        private static float LimitDiameter(RectangleF rect, int radius)
        {
            if (radius <= 0 || rect.Width <= 0f || rect.Height <= 0f)
                return 0f;
            return Math.Min(radius * 2f, Math.Min(rect.Width, rect.Height));
        }

        /// <summary>
        /// Turns SVG path data ("M10 10 L20 0 h5 v5 C… Q… A… Z", upper case absolute, lower case
        /// relative) into a GraphicsPath in the path's own coordinates. Numbers may be separated by
        /// spaces, commas or a sign; a command letter may be followed by several coordinate sets.
        /// </summary>
        public static GraphicsPath SVGPath(string d)
        {
            GraphicsPath path = new GraphicsPath();
            if (d == null)
                return path;
            List<object> tokens = SplitPath(d);
            PointF cur = new PointF(0f, 0f);
            PointF start = cur;
            PointF lastControl = cur;
            char lastCmd = ' ';
            char cmd = ' ';
            bool figureOpen = false;
            int i = 0;
            while (i < tokens.Count)
            {
                if (tokens[i] is char)
                {
                    cmd = (char)tokens[i];
                    i++;
                }
                else if (cmd == ' ')
                {
                    i++;
                    continue;
                }
                bool rel = char.IsLower(cmd);
                PointF basePoint = rel ? cur : new PointF(0f, 0f);
                switch (char.ToUpper(cmd))
                {
                    case 'M':
                        if (!HasNumbers(tokens, i, 2)) { i = Skip(tokens, i); break; }
                        cur = new PointF(basePoint.X + Num(tokens, i), basePoint.Y + Num(tokens, i + 1));
                        i += 2;
                        path.StartFigure();
                        figureOpen = true;
                        start = cur;
                        // further pairs after a moveto are linetos
                        cmd = rel ? 'l' : 'L';
                        break;
                    case 'L':
                        if (!HasNumbers(tokens, i, 2)) { i = Skip(tokens, i); break; }
                        {
                            PointF p = new PointF(basePoint.X + Num(tokens, i), basePoint.Y + Num(tokens, i + 1));
                            path.AddLine(cur, p);
                            cur = p;
                            i += 2;
                        }
                        break;
                    case 'H':
                        if (!HasNumbers(tokens, i, 1)) { i = Skip(tokens, i); break; }
                        {
                            PointF p = new PointF((rel ? cur.X : 0f) + Num(tokens, i), cur.Y);
                            path.AddLine(cur, p);
                            cur = p;
                            i += 1;
                        }
                        break;
                    case 'V':
                        if (!HasNumbers(tokens, i, 1)) { i = Skip(tokens, i); break; }
                        {
                            PointF p = new PointF(cur.X, (rel ? cur.Y : 0f) + Num(tokens, i));
                            path.AddLine(cur, p);
                            cur = p;
                            i += 1;
                        }
                        break;
                    case 'C':
                        if (!HasNumbers(tokens, i, 6)) { i = Skip(tokens, i); break; }
                        {
                            PointF c1 = new PointF(basePoint.X + Num(tokens, i), basePoint.Y + Num(tokens, i + 1));
                            PointF c2 = new PointF(basePoint.X + Num(tokens, i + 2), basePoint.Y + Num(tokens, i + 3));
                            PointF p = new PointF(basePoint.X + Num(tokens, i + 4), basePoint.Y + Num(tokens, i + 5));
                            path.AddBezier(cur, c1, c2, p);
                            lastControl = c2;
                            cur = p;
                            i += 6;
                        }
                        break;
                    case 'S':
                        if (!HasNumbers(tokens, i, 4)) { i = Skip(tokens, i); break; }
                        {
                            PointF c1 = (char.ToUpper(lastCmd) == 'C' || char.ToUpper(lastCmd) == 'S') ? Reflect(lastControl, cur) : cur;
                            PointF c2 = new PointF(basePoint.X + Num(tokens, i), basePoint.Y + Num(tokens, i + 1));
                            PointF p = new PointF(basePoint.X + Num(tokens, i + 2), basePoint.Y + Num(tokens, i + 3));
                            path.AddBezier(cur, c1, c2, p);
                            lastControl = c2;
                            cur = p;
                            i += 4;
                        }
                        break;
                    case 'Q':
                        if (!HasNumbers(tokens, i, 4)) { i = Skip(tokens, i); break; }
                        {
                            PointF q = new PointF(basePoint.X + Num(tokens, i), basePoint.Y + Num(tokens, i + 1));
                            PointF p = new PointF(basePoint.X + Num(tokens, i + 2), basePoint.Y + Num(tokens, i + 3));
                            AddQuadratic(path, cur, q, p);
                            lastControl = q;
                            cur = p;
                            i += 4;
                        }
                        break;
                    case 'T':
                        if (!HasNumbers(tokens, i, 2)) { i = Skip(tokens, i); break; }
                        {
                            PointF q = (char.ToUpper(lastCmd) == 'Q' || char.ToUpper(lastCmd) == 'T') ? Reflect(lastControl, cur) : cur;
                            PointF p = new PointF(basePoint.X + Num(tokens, i), basePoint.Y + Num(tokens, i + 1));
                            AddQuadratic(path, cur, q, p);
                            lastControl = q;
                            cur = p;
                            i += 2;
                        }
                        break;
                    case 'A':
                        if (!HasNumbers(tokens, i, 7)) { i = Skip(tokens, i); break; }
                        {
                            float rx = Num(tokens, i);
                            float ry = Num(tokens, i + 1);
                            float rotation = Num(tokens, i + 2);
                            bool large = Num(tokens, i + 3) != 0f;
                            bool sweep = Num(tokens, i + 4) != 0f;
                            PointF p = new PointF(basePoint.X + Num(tokens, i + 5), basePoint.Y + Num(tokens, i + 6));
                            AddArc(path, cur, p, rx, ry, rotation, large, sweep);
                            cur = p;
                            i += 7;
                        }
                        break;
                    case 'Z':
                        if (figureOpen)
                            path.CloseFigure();
                        figureOpen = false;
                        cur = start;
                        break;
                    default:
                        i = Skip(tokens, i);
                        break;
                }
                lastCmd = cmd;
                if (char.ToUpper(cmd) == 'Z')
                    cmd = ' ';
            }
            return path;
        }

        // Splits path data into command letters (char) and numbers (float).
        private static List<object> SplitPath(string d)
        {
            List<object> list = new List<object>();
            int i = 0;
            while (i < d.Length)
            {
                char c = d[i];
                if (char.IsLetter(c) && c != 'e' && c != 'E')
                {
                    list.Add(c);
                    i++;
                }
                else if (char.IsDigit(c) || c == '-' || c == '+' || c == '.')
                {
                    int s = i;
                    bool dot = false;
                    if (c == '-' || c == '+')
                        i++;
                    while (i < d.Length)
                    {
                        char k = d[i];
                        if (char.IsDigit(k))
                        {
                            i++;
                        }
                        else if (k == '.' && !dot)
                        {
                            dot = true;
                            i++;
                        }
                        else if ((k == 'e' || k == 'E') && i + 1 < d.Length)
                        {
                            i++;
                            if (d[i] == '-' || d[i] == '+')
                                i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    float v;
                    if (float.TryParse(d.Substring(s, i - s), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        list.Add(v);
                    if (i == s)
                        i++;
                }
                else
                {
                    i++;
                }
            }
            return list;
        }

        private static bool HasNumbers(List<object> tokens, int index, int count)
        {
            if (index + count > tokens.Count)
                return false;
            for (int k = index; k < index + count; k++)
            {
                if (!(tokens[k] is float))
                    return false;
            }
            return true;
        }

        // Moves past stray numbers up to the next command letter.
        private static int Skip(List<object> tokens, int index)
        {
            while (index < tokens.Count && !(tokens[index] is char))
                index++;
            return index;
        }

        private static float Num(List<object> tokens, int index)
        {
            return (float)tokens[index];
        }

        private static PointF Reflect(PointF control, PointF about)
        {
            return new PointF(2f * about.X - control.X, 2f * about.Y - control.Y);
        }

        // A quadratic curve is the cubic whose control points lie two thirds of the way to q.
        private static void AddQuadratic(GraphicsPath path, PointF p0, PointF q, PointF p)
        {
            PointF c1 = new PointF(p0.X + 2f / 3f * (q.X - p0.X), p0.Y + 2f / 3f * (q.Y - p0.Y));
            PointF c2 = new PointF(p.X + 2f / 3f * (q.X - p.X), p.Y + 2f / 3f * (q.Y - p.Y));
            path.AddBezier(p0, c1, c2, p);
        }

        // SVG elliptical arc (endpoint form) converted to centre form, then drawn as line
        // segments (SVG spec, appendix F.6).
        private static void AddArc(GraphicsPath path, PointF p0, PointF p1, float rx, float ry, float rotation, bool large, bool sweep)
        {
            if (rx == 0f || ry == 0f || (p0.X == p1.X && p0.Y == p1.Y))
            {
                path.AddLine(p0, p1);
                return;
            }
            double phi = rotation * Math.PI / 180.0;
            double cos = Math.Cos(phi), sin = Math.Sin(phi);
            double dx = (p0.X - p1.X) / 2.0, dy = (p0.Y - p1.Y) / 2.0;
            double x1 = cos * dx + sin * dy;
            double y1 = -sin * dx + cos * dy;
            double a = Math.Abs(rx), b = Math.Abs(ry);
            double lambda = (x1 * x1) / (a * a) + (y1 * y1) / (b * b);
            if (lambda > 1.0)
            {
                a *= Math.Sqrt(lambda);
                b *= Math.Sqrt(lambda);
            }
            double num = a * a * b * b - a * a * y1 * y1 - b * b * x1 * x1;
            double den = a * a * y1 * y1 + b * b * x1 * x1;
            double coef = den == 0 ? 0 : Math.Sqrt(Math.Max(0, num / den));
            if (large == sweep)
                coef = -coef;
            double cx1 = coef * a * y1 / b;
            double cy1 = -coef * b * x1 / a;
            double cx = cos * cx1 - sin * cy1 + (p0.X + p1.X) / 2.0;
            double cy = sin * cx1 + cos * cy1 + (p0.Y + p1.Y) / 2.0;
            double theta1 = Angle(1, 0, (x1 - cx1) / a, (y1 - cy1) / b);
            double dtheta = Angle((x1 - cx1) / a, (y1 - cy1) / b, (-x1 - cx1) / a, (-y1 - cy1) / b);
            if (!sweep && dtheta > 0)
                dtheta -= 2 * Math.PI;
            else if (sweep && dtheta < 0)
                dtheta += 2 * Math.PI;
            int steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(dtheta) / (Math.PI / 18)));
            PointF prev = p0;
            for (int k = 1; k <= steps; k++)
            {
                double t = theta1 + dtheta * k / steps;
                double ex = a * Math.Cos(t), ey = b * Math.Sin(t);
                PointF p = k == steps ? p1 : new PointF((float)(cos * ex - sin * ey + cx), (float)(sin * ex + cos * ey + cy));
                path.AddLine(prev, p);
                prev = p;
            }
        }

        private static double Angle(double ux, double uy, double vx, double vy)
        {
            double dot = ux * vx + uy * vy;
            double len = Math.Sqrt(ux * ux + uy * uy) * Math.Sqrt(vx * vx + vy * vy);
            double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, len == 0 ? 1.0 : dot / len)));
            if (ux * vy - uy * vx < 0)
                ang = -ang;
            return ang;
        }

        /// <summary>
        /// A tile for a soft shadow: the colour from fades into to towards the edges of rect, the
        /// middle third being solid. DrObj stretches it round a shaped element with F.Image16, so
        /// the fading border keeps its width.
        /// </summary>
        public static Image ImageGradient(Color from, Color to, Rectangle rect)
        {
            int w = Math.Max(1, rect.Width);
            int h = Math.Max(1, rect.Height);
            Bitmap bmp = new Bitmap(w, h);
            float fadeX = w / 3f;
            float fadeY = h / 3f;
            for (int y = 0; y < h; y++)
            {
                float ty = Edge(y + 0.5f, h, fadeY);
                for (int x = 0; x < w; x++)
                {
                    float tx = Edge(x + 0.5f, w, fadeX);
                    float t = tx * ty;
                    bmp.SetPixel(x, y, Color.FromArgb(
                        Mix(to.A, from.A, t),
                        Mix(to.R, from.R, t),
                        Mix(to.G, from.G, t),
                        Mix(to.B, from.B, t)));
                }
            }
            return bmp;
        }

        // 0 at the border, 1 from fade pixels inwards.
        private static float Edge(float pos, int size, float fade)
        {
            if (fade <= 0f)
                return 1f;
            float dist = Math.Min(pos, size - pos);
            return Math.Max(0f, Math.Min(1f, dist / fade));
        }

        private static int Mix(int a, int b, float t)
        {
            return (int)Math.Round(a + (b - a) * t);
        }
    }
}
