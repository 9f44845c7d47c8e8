/*
 * Turns every pixel that fails a fixed red-dominant skin-tone test to black and leaves skin-like
 * pixels as they are. Filter copies Before into Affer when Before is set, then edits Affer in
 * place.
 */
using System;
using System.Drawing;
namespace Calnodex
{
    public class ImageFilterSkin : ImageFilter
    {
        public override void Filter()
        {
            if (this.Before != null)
                this.Affer = (Bitmap)this.Before.Clone();
            Skin(this.Affer);
        }

        public void Skin(Bitmap bmp)
        {
            int Row = 0;
            int Col = 0;
            // An exception stops the scan at the current pixel, so pixels already visited stay
            // changed; the error is only written to the console.
            try
            {
                for (Row = 0; Row < bmp.Height; Row++)
                    for (Col = 0; Col < bmp.Width; Col++)
                    {
                        System.Drawing.Color p = bmp.GetPixel(Col, Row);
                        if (!IsSkin(p))
                        {
                            bmp.SetPixel(Col, Row, Color.Black);
                        }
                    }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        static bool IsSkin(Color p)
        {
            // Example: R=200, G=120, B=80 passes, since G lies between 80 and 170 and B between 40
            // and 140; any R of 60 or less fails.
            return (p.R > 60) && (p.G < p.R * 0.85) && (p.B < p.R * 0.7) && (p.G > p.R * 0.4) && (p.B > p.R * 0.2);//AdobeRGB
        }

        /// <summary>
        /// Applies the same thresholds to separate channel bytes.
        /// </summary>
        static bool IsSkin(byte r, byte g, byte b)
        {
            return (r > 60) && (g < r * 0.85) && (b < r * 0.7) && (g > r * 0.4) && (b > r * 0.2);//AdobeRGB
        }
    }
}
