/*
 * Loads images from disk, converts them to and from PNG bytes, and writes resized copies.
 * GetImageBytes falls back through an error image to a stock picture, then encodes the chosen file
 * through imageToByteArray.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;


namespace Website.MonitorDataService.Classes
{
    public class ImageUtil
    {
       public static byte[] GetImageBytes(string path, string errorImagePath)
       {
     
            byte[] imageBytes;

           
            bool firstFileExist = File.Exists(path);
            bool secondFileExist = File.Exists(errorImagePath);

            string chosenPath;


            // The first existing path wins; the last fallback, images/noimagefound.gif under the
            // site root, is not checked, so Image.FromFile throws if it is absent too.
            if (firstFileExist)
                chosenPath = path;
            else if (secondFileExist)
                chosenPath = errorImagePath;
            else
                chosenPath = Path.Combine(HttpContext.Current.Server.MapPath("~/"), "images", "noimagefound.gif");


           
            // Disposing the image releases its file handle once the bytes are taken.
            using (Image bitmap = Image.FromFile(chosenPath))
                imageBytes = imageToByteArray(bitmap);
           
            return imageBytes;


        }


        public static byte[] imageToByteArray(System.Drawing.Image imageIn)
        {
            MemoryStream ms = new MemoryStream();
            // Always encodes as PNG, whatever the source format.
            imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }



        public static Image byteArrayToImage(byte[] byteArrayIn)
        {
            // GDI+ needs the stream open for the image's lifetime, so it stays with the returned
            // image.
            MemoryStream ms = new MemoryStream(byteArrayIn);
            Image returnImage = Image.FromStream(ms);
            return returnImage;
        }




        public void ResizeImage(string OriginalFile, string NewFile, int NewWidth, int MaxHeight, bool OnlyResizeIfWider)
        {

            System.Drawing.Image FullsizeImage = System.Drawing.Image.FromFile(OriginalFile);
            // Prevent using images internal thumbnail
            FullsizeImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
            FullsizeImage.RotateFlip(RotateFlipType.Rotate180FlipNone);

            // With this flag, an image no wider than NewWidth keeps its own width and is never
            // enlarged.
            if (OnlyResizeIfWider)
            {
                if (FullsizeImage.Width <= NewWidth)
                {
                    NewWidth = FullsizeImage.Width;
                }
            }

            // Height scales with integer math: 800x600 to width 400 gives 300; if MaxHeight is
            // 200, width becomes 800*200/600 = 266, truncated.
            int NewHeight = FullsizeImage.Height * NewWidth / FullsizeImage.Width;
            if (NewHeight > MaxHeight)
            {
                // Resize with height instead
                NewWidth = FullsizeImage.Width * MaxHeight / FullsizeImage.Height;
                NewHeight = MaxHeight;
            }

            System.Drawing.Image NewImage = FullsizeImage.GetThumbnailImage(NewWidth, NewHeight, null, IntPtr.Zero);

            // Clear handle to original file so that we can overwrite it if necessary
            FullsizeImage.Dispose();

            // Save resized picture
            NewImage.Save(NewFile);
            NewImage.Dispose();
        }




    }
}
