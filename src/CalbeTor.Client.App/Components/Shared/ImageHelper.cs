/*
 * Decodes a byte array into a frozen WPF bitmap and returns null for null or empty input.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace CalbeTor.Client.App.Components.Shared
{
    public class ImageHelper
    {
        public static BitmapImage CreateBitmapImage(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
                return null;

            var image = new BitmapImage();
            using (var stream = new MemoryStream(imageData))
            {
                stream.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // OnLoad reads the whole stream during EndInit, which is why the stream can be
                // disposed right after the using block.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = stream;
                image.EndInit();
            }

            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            image.Freeze();
            return image;
        }
    }
}
