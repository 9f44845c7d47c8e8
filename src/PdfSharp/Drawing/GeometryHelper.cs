using System;
using System.Diagnostics;
using System.Collections.Generic;


namespace PdfSharp.Drawing
{
    /// <summary>
    /// Provides static helper function for geometric paths.
    /// </summary>
    internal static class GeometryHelper
    {
        /// <summary>
        /// Creates a list of Bezier control points from an elliptic arc.
        /// </summary>
        /// <param name="x">The x-coordinate of the upper-left corner of the bounding rectangle of the full ellipse.</param>
        /// <param name="y">The y-coordinate of the upper-left corner of the bounding rectangle of the full ellipse.</param>
        /// <param name="width">The width of the bounding rectangle of the full ellipse.</param>
        /// <param name="height">The height of the bounding rectangle of the full ellipse.</param>
        /// <param name="startAngle">Contains the starting angle of the arc, in degrees <b>measured clockwise</b> from the positive x-axis.</param>
        /// <param name="sweepAngle">Contains the extent of the arc, in degrees <b>measured clockwise</b> from the start angle.</param>
        /// <param name="pathStart">Determines whether a MoveTo, LineTo, or nothing is added to GfxPath before a Bezier is added.</param>
        /// <param name="matrix">A matrix to be applied to all points before they are returned.</param>
        /// <returns>List of PdfPoints are organized pair-wise. You can build a GfxPart from the them.</returns>
        public static List<XPoint> BezierCurveFromArc(double x, double y, double width, double height,
            double startAngle, double sweepAngle, PathStart pathStart, ref XMatrix matrix)
        {
            List<XPoint> points = new List<XPoint>();

            // Up to four Bezier curves are needed to approximate the arc.

            // Normalize start angle.
            double α = startAngle;
            if (α < 0)
                α += ((1 + Math.Floor(Math.Abs(α) / 360)) * 360);
            else if (α > 360)
                α -= (Math.Floor(α / 360) * 360);
            Debug.Assert(α >= 0 && α <= 360);

            // Normalize end angle.
            double β = sweepAngle;
            if (β < -360)
                β = -360;
            else if (β > 360)
                β = 360;
            if (α == 0 && β < 0)
                α = 360;
            else if (α == 360 && β > 0)
                α = 0;

            // If sweepAngle is larger than 90 more than one quadrant is needed.
            bool arcFinished = Math.Abs(β) <= 90;
            β = α + β;
            if (β < 0)
                β += ((1 + Math.Floor(Math.Abs(β) / 360)) * 360); // -315° --> 45°

            bool clockwise = sweepAngle > 0;
            int quadrant1 = Quadrant(α, true, clockwise);
            int quadrant2 = Quadrant(β, false, clockwise);

            if (quadrant1 == quadrant2 && arcFinished != false)
            {
                // Arc is completely within one quadrant.
                AppendPartialArcQuadrant(points, x, y, width, height, α, β, pathStart, matrix);
            }
            else  // Arc crosses at least one quadrant boundary.
            {
                int quadrant = quadrant1;

                int count = 0;
                do
                {
                    if (quadrant == quadrant1 && count == 0)
                    {
                        // First quadrant is added as partial.
                        double β1 = quadrant * 90 + (clockwise ? 90 : 0);
                        AppendPartialArcQuadrant(points, x, y, width, height, α, β1, pathStart, matrix);
                    }
                    else if (quadrant == quadrant2)
                    {
                        // Last quadrant is added as partial.
                        double α1 = quadrant * 90 + (clockwise ? 0 : 90);
                        AppendPartialArcQuadrant(points, x, y, width, height, α1, β, PathStart.Ignore1st, matrix);
                    }
                    else
                    {
                        // Other quadrants are added as whole.
                        double α1 = quadrant * 90 + (clockwise ? 0 : 90);
                        double β1 = quadrant * 90 + (clockwise ? 90 : 0);
                        AppendPartialArcQuadrant(points, x, y, width, height, α1, β1, PathStart.Ignore1st, matrix);
                    }

                    if (quadrant == quadrant2)
                    {
                        if (arcFinished)
                            break;
                    }

                    arcFinished = true;

                    // Next quadrant.
                    if (clockwise)
                        quadrant = quadrant == 3 ? 0 : quadrant + 1;
                    else
                        quadrant = quadrant == 0 ? 3 : quadrant - 1;

                    count++;
                } while (true);
            }
            return points;
        }

        /// <summary>
        /// Gets the quadrant for the specified angle.
        /// </summary>
        static int Quadrant(double φ, bool start, bool clockwise)
        {
            Debug.Assert(φ >= 0);
            if (φ > 360)
                φ -= (Math.Floor(φ / 360) * 360);
            int quadrant = (int)(φ / 90);
            if (quadrant * 90 == φ)
            {
                // φ is on a boundary between two quadrants.
                if (start && !clockwise || !start && clockwise)
                    quadrant = quadrant == 0 ? 3 : quadrant - 1;
            }
            else
            {
                if (clockwise)
                    quadrant = ((int)Math.Floor(φ / 90) % 4);
                else
                    quadrant = (int)Math.Floor(φ / 90);
            }
            return quadrant;
        }

        /// <summary>
        /// Appends a Bezier curve that approximates that arc that is within the specified quadrant.
        /// </summary>
        static void AppendPartialArcQuadrant(List<XPoint> points,
            double x, double y, double width, double height, double α, double β, PathStart pathStart, XMatrix matrix)
        {
            Debug.Assert(α >= 0 && α <= 360);
            Debug.Assert(β >= 0);
            if (β > 360)
                β -= (Math.Floor(β / 360) * 360);
            Debug.Assert(Math.Abs(α - β) <= 90);

            double a = width / 2;
            double b = height / 2;

            double ox = x + a;
            double oy = y + b;
            bool opposing = false;
            if (α >= 180 && β >= 180)
            {
                α -= 180;
                β -= 180;
                opposing = true;
            }

            if (width == height) // Circle
            {
                α = α * Const.Deg2Rad;
                β = β * Const.Deg2Rad;
            }
            else // Ellipse
            {
                α = α * Const.Deg2Rad;
                double sinα = Math.Sin(α);
                if (Math.Abs(sinα) > 1e-10)
                    α = Math.PI / 2 - Math.Atan(b * Math.Cos(α) / (a * sinα));
                β = β * Const.Deg2Rad;
                double sinβ = Math.Sin(β);
                if (Math.Abs(sinβ) > 1e-10)
                    β = Math.PI / 2 - Math.Atan(b * Math.Cos(β) / (a * sinβ));
            }

            double f = 4.0 / 3 * (1 - Math.Cos((α - β) / 2)) / Math.Sin((β - α) / 2);
            double sinα2 = Math.Sin(α);
            double cosα2 = Math.Cos(α);
            double sinβ2 = Math.Sin(β);
            double cosβ2 = Math.Cos(β);

            if (!opposing)
            {
                switch (pathStart)
                {
                    case PathStart.MoveTo1st:
                        // Start new figure.
                        points.Add(matrix.Transform(new XPoint(ox + a * cosα2, oy + b * sinα2)));
                        break;

                    case PathStart.LineTo1st:
                        // Draw line as start.
                        points.Add(matrix.Transform(new XPoint(ox + a * cosα2, oy + b * sinα2)));
                        break;

                    case PathStart.Ignore1st:
                        // Just continue the curve (if there is an existing path).
                        break;
                }
                points.Add(matrix.Transform(new XPoint(ox + a * (cosα2 - f * sinα2), oy + b * (sinα2 + f * cosα2))));
                points.Add(matrix.Transform(new XPoint(ox + a * (cosβ2 + f * sinβ2), oy + b * (sinβ2 - f * cosβ2))));
                points.Add(matrix.Transform(new XPoint(ox + a * cosβ2, oy + b * sinβ2)));
            }
            else
            {
                // Opposing.
                switch (pathStart)
                {
                    case PathStart.MoveTo1st:
                        // Start new figure.
                        points.Add(matrix.Transform(new XPoint(ox - a * cosα2, oy - b * sinα2)));
                        break;

                    case PathStart.LineTo1st:
                        // Draw line as start.
                        points.Add(matrix.Transform(new XPoint(ox - a * cosα2, oy - b * sinα2)));
                        break;
                }
                points.Add(matrix.Transform(new XPoint(ox - a * (cosα2 - f * sinα2), oy - b * (sinα2 + f * cosα2))));
                points.Add(matrix.Transform(new XPoint(ox - a * (cosβ2 + f * sinβ2), oy - b * (sinβ2 - f * cosβ2))));
                points.Add(matrix.Transform(new XPoint(ox - a * cosβ2, oy - b * sinβ2)));
            }
        }

        #region Construct Bezier from arc

        /// <summary>
        /// Creates a list of Bezier control points from an elliptic arc.
        /// </summary>
        /// <param name="point1">The starting point of the arc.</param>
        /// <param name="point2">The ending point of the arc.</param>
        /// <param name="size">The horizontal and vertical radii.</param>
        /// <param name="rotationAngle">The angle in degrees between the x-axis and the x-axis of the ellipse.</param>
        /// <param name="isLargeArc">true to draw the large section of the arc; false to draw the small section.</param>
        /// <param name="clockwise">true to draw clockwise; false to draw counter-clockwise.</param>
        /// <param name="pathStart">Determines whether a MoveTo or LineTo is added to GfxPath before a Bezier is added.</param>
        /// <returns></returns>
        public static List<XPoint> BezierCurveFromArc(XPoint point1, XPoint point2, XSize size,
          double rotationAngle, bool isLargeArc, bool clockwise, PathStart pathStart)
        {
            double width = size.Width, height = size.Height;

            Debug.Assert(width * height > 0);

            double ratio = height / width;

            bool largeArc = !clockwise;

            // Scale and rotate points to ellipse coordinate system.
            XMatrix matrix = new XMatrix();
            matrix.RotateAppend(-rotationAngle);
            matrix.ScaleAppend(height / width, 1);
            point1 = matrix.Transform(point1);
            point2 = matrix.Transform(point2);

            // Get middle point.
            XPoint middle = new XPoint((point1.X + point2.X) / 2, (point1.Y + point2.Y) / 2);

            // Get vector from p1 to p2.
            XVector pp = point2 - point1;

            // Get the length of this vector.
            double length = pp.Length / 2;

            // Get a normalized vector orthogonal to pp.
            XVector nrm = isLargeArc != largeArc ? new XVector(pp.Y, -pp.X) : new XVector(-pp.Y, pp.X);
            nrm.Normalize();

            // Get distance from arc (p1, p2) to center of circle.
            double sagitta = Math.Sqrt(height * height - length * length);
            if (Double.IsNaN(sagitta))
                sagitta = 0;

            // Get center of circle. It is on the same side of the ellipse-chord (p1, p2) as the arc
            // if the arc is a large arc, on the other side otherwise.
            XPoint center = middle + sagitta * nrm;

            // Calculate angles α (alpha) and β (beta). The are used to calculate the staring and the ending point of the arc.
            double α = Math.Atan2(point1.Y - center.Y, point1.X - center.X); // α is between -Pi and Pi
            double β = Math.Atan2(point2.Y - center.Y, point2.X - center.X); // β is between -Pi and Pi

            // Adjust α and β to our needs.
            if (isLargeArc == (Math.Abs(β - α) < Math.PI))
            {
                if (α < β)
                    α += 2 * Math.PI;
                else
                    β += 2 * Math.PI;
            }

            // Calculate sweep angle and pass both angles in degrees.
            matrix.Invert();
            double sweepAngle = (β - α);
            return GeometryHelper.BezierCurveFromArc(center.X - width * ratio, center.Y - height, 2 * width * ratio, 2 * height,
                α / Const.Deg2Rad, sweepAngle / Const.Deg2Rad, pathStart, ref matrix);
        }
        #endregion
    }
}
