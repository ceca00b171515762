using System;
using System.IO;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace JaldeMex.ValraRio.Controls.Converters
{
  /// <summary>
  /// This class provide the conversion between byte array and Bitmap image
  /// </summary>
  public class ByteArrayToBitmapImageConverter : IValueConverter
  {
    /// <summary>
    /// This method provide the ability for convert the byte array to data BitmapImage
    /// </summary>
    /// <param name="imageByteArray">Input byte array</param>
    /// <returns>Return a BitmapImage</returns>
    public static BitmapImage ConvertByteArrayToBitMapImage(byte[] imageByteArray)
    {
      // Empty input yields null rather than an exception, so bindings can show no image.
      if (imageByteArray == null || imageByteArray.Length == 0)
        return null;
      try
      {
        BitmapImage image = new BitmapImage();
        using (var memoryStream = new MemoryStream(imageByteArray))
        {
          memoryStream.Position = 0;
          image.BeginInit();
          // PreservePixelFormat keeps the encoded pixel format instead of letting WPF convert it.
          image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
          // OnLoad decodes the whole image during EndInit, which is what allows the stream to be
          // disposed right after.
          image.CacheOption = BitmapCacheOption.OnLoad;
          image.UriSource = null;
          image.StreamSource = memoryStream;
          image.EndInit();
        }
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        image.Freeze();
        return image;
      }
      catch
      {
        return null;
      }

    }

    /// <summary>
    /// This method provide the ability for convert the byte array to data BitmapImage
    /// </summary>
    /// <param name="value">Input byte array</param>    
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns>Return a BitmapImage</returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Any value that is not a byte array converts to null.
      byte[] byteArray = value as byte[];
      if (byteArray == null)
        return null;
      return ConvertByteArrayToBitMapImage(byteArray);
    }

    /// <summary>
    /// Conversion back is not supported; always returns null.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return null;
    }
  }
}
