// Stand-in for WinRT's Windows.Graphics.Imaging, which exists only on Windows: images are decoded and
// scaled with System.Drawing.
namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat
{
    Bgra8,
}

public enum BitmapAlphaMode
{
    Premultiplied,
}

public enum BitmapInterpolationMode
{
    Fant,
}

public enum ExifOrientationMode
{
    IgnoreExifOrientation,
}

public enum ColorManagementMode
{
    DoNotColorManage,
}

/// <summary>The size a bitmap is scaled to.</summary>
public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }

    public uint ScaledHeight { get; set; }

    public BitmapInterpolationMode InterpolationMode { get; set; }
}

/// <summary>A decoded image file.</summary>
public sealed class BitmapDecoder
{
    private readonly Bitmap _image;

    private BitmapDecoder(Bitmap image) => _image = image;

    public uint PixelWidth => (uint)_image.Width;

    public uint PixelHeight => (uint)_image.Height;

    public static Task<BitmapDecoder> CreateAsync(Stream stream) => Task.FromResult(new BitmapDecoder(new Bitmap(stream)));

    /// <summary>The image scaled to the transform's size.</summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha, BitmapTransform transform,
        ExifOrientationMode orientation, ColorManagementMode colorManagement) =>
        Task.FromResult(new SoftwareBitmap(new Bitmap(_image, (int)transform.ScaledWidth, (int)transform.ScaledHeight)));
}

/// <summary>An image in memory.</summary>
public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(Bitmap image) => Image = image;

    internal Bitmap Image { get; }

    public int PixelWidth => Image.Width;

    public int PixelHeight => Image.Height;

    public void Dispose() => Image.Dispose();
}
