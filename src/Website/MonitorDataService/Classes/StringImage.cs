using System.Drawing;

namespace Website.MonitorDataService.Classes
{
    /// <summary>
    /// Renders text as a bitmap, black Arial 20 centred on white.
    /// </summary>
    public class StringImage
    {

        /// <summary>
        /// This method takes the given string and converts it into an image.
        /// </summary>
        public static Bitmap CreateBitmapImage(string imageText, int width, int height)
        {

            //first, we will create a dummy bitmap
            Bitmap dummy = new Bitmap(1, 1);

            //now, create a bitmap to the proper size for the image
            Bitmap bitmap = new Bitmap(dummy, new Size(width, height));
            dummy.Dispose();

            //now use a graphics object from our bitmap
            Graphics graphics = Graphics.FromImage(bitmap);

            //paint the background
            graphics.Clear(System.Drawing.Color.White);

            //set the smoothing mode to antialias
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            //set the rendering mode to antialias
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            //create a stringformat object for center aligning the text
            StringFormat stringFormat = new StringFormat();
            // Both alignments centre the text inside the full width by height rectangle,
            // horizontally and vertically.
            stringFormat.Alignment = StringAlignment.Center;
            stringFormat.LineAlignment = StringAlignment.Center;

            //draw the image
            Font font = new Font("Arial", 20);
            graphics.DrawString(imageText, font, Brushes.Black, new RectangleF(0, 0, width, height), stringFormat);

            // The drawing objects are released here; the caller owns the returned bitmap and must
            // dispose it.
            graphics.Flush();
            font.Dispose();
            stringFormat.Dispose();
            graphics.Dispose();

            //return the image
            return bitmap;

        }
    }
}
