using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace v2rayN.Views;

public static partial class AlleroFlags
{
    /// <summary>
    /// Misses are cached as null too, so a code with no image is probed once and not on every row.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Images = new();

    /// <summary>The flag image at Resources/Flags/{code}.png, or null when the program holds none.</summary>
    public static ImageSource? Get(string? code)
    {
        if (code == null)
            return null;
        if (Images.TryGetValue(code, out ImageSource? cached))
            return cached;
        ImageSource? image = null;
        try
        {
            Uri uri = new("pack://application:,,,/Resources/Flags/" + code + ".png", UriKind.Absolute);
            if (Application.GetResourceStream(uri) != null)
            {
                BitmapImage bitmap = new(uri);
                // A frozen bitmap is immutable and can be used from any thread.
                bitmap.Freeze();
                image = bitmap;
            }
        }
        catch (IOException)
        {
        }
        // Stores null on a miss as well, so failed lookups are not retried.
        return Images[code] = image;
    }
}
