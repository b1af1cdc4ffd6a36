/*
 * Shows an item's photos one at a time, using PhotoCarousel for position, caption and wrap-around
 * moves, and adds downloading, caching, upright rotation, zoom and pan on top. Buttons and arrow
 * keys move the carousel through Step, which then calls ShowCurrent. ShowCurrent takes a fresh
 * token from PhotoLoadSlot before it awaits anything, so a download started for a photo the user
 * has since left is cancelled or ignored. Decoded bitmaps are cached by position. Zoom and pan act
 * on ImageScale and ImageTranslate and are clamped to the image bounds; ResetView returns both to
 * the fitted state.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// Cancellation for "the photo currently shown". Begin() cancels the previous
/// request and hands back the token for the next — so rapid navigation cannot
/// apply a response that has been superseded.
/// </summary>
internal sealed class PhotoLoadSlot : IDisposable
{
    private CancellationTokenSource? _current;
    private bool _closed;

    /// <summary>
    /// Cancels and disposes the previous source before issuing a new one, so at most one token is
    /// live at a time.
    /// </summary>
    public CancellationToken Begin()
    {
        CancelCurrent();
        if (_closed)
        {
            // After Dispose, callers get a token that is already cancelled, so a load that starts
            // while the window closes stops at once.
            return new CancellationToken(true);
        }

        _current = new CancellationTokenSource();
        return _current.Token;
    }

    public void Dispose()
    {
        _closed = true;
        CancelCurrent();
    }

    private void CancelCurrent()
    {
        if (_current is null)
        {
            return;
        }

        _current.Cancel();
        _current.Dispose();
        _current = null;
    }
}

public partial class PhotoViewerDialog : Boost.App.UI.Windows.BrandWindow
{
    /// <summary>
    /// Static, so every dialog instance shares one client.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    /// <summary>
    /// 1.0 is the fitted size; ApplyZoom keeps this value within 1.0 to MaxZoom.
    /// </summary>
    private double _currentZoom = 1.0;
    private bool _isPanning;
    private Point _panStart;
    /// <summary>
    /// Translation at the moment the drag started; MouseMove adds the total drag distance to these
    /// values rather than adding small steps.
    /// </summary>
    private double _panStartX;
    private double _panStartY;
    private const double ZoomStep = 0.25;
    private const double MaxZoom = 5.0;

    private readonly PhotoCarousel _carousel;

    // Loaded bitmaps keyed by photo position, so revisiting a photo does not
    // re-download it.
    private readonly Dictionary<int, BitmapSource> _loaded = new();
    private readonly PhotoLoadSlot _loads = new();

    public PhotoViewerDialog(IReadOnlyList<ItemPhotoData> photos, int startIndex = 0)
    {
        InitializeComponent();
        _carousel = new PhotoCarousel(photos, startIndex);
        // The arrow-key handler checks HasMultiple as well, so a single photo ignores both buttons
        // and keys.
        NavigationPanel.Visibility = _carousel.HasMultiple ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => ShowCurrent();
        // Cancels any download still running, and makes any later Begin return an
        // already-cancelled token.
        Closed += (_, _) => _loads.Dispose();

        // A different viewport size means a different fit, so the zoom and pan
        // that were applied against the old bounds no longer describe what is
        // on screen.
        ImageViewport.SizeChanged += (_, _) => ResetView();
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => Step(_carousel.MovePrevious);

    private void Next_Click(object sender, RoutedEventArgs e) => Step(_carousel.MoveNext);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_carousel.HasMultiple)
        {
            return;
        }

        if (e.Key == Key.Left)
        {
            Step(_carousel.MovePrevious);
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            Step(_carousel.MoveNext);
            e.Handled = true;
        }
    }

    private void Step(Action move)
    {
        // The move must happen first, because ShowCurrent reads the carousel's new index and
        // caption.
        move();
        ShowCurrent();
    }

    /// <summary>
    /// Shows the photo the carousel currently points at. State is settled
    /// before the ordered load resumes, so a slow first photo can never
    /// overwrite where the user has moved to since.
    /// </summary>
    private async void ShowCurrent()
    {
        PositionText.Text = _carousel.PositionText;
        CaptionText.Text = _carousel.Caption;
        // Begin runs before any await, so the token of the earlier ShowCurrent is cancelled here,
        // even when this photo turns out to be unavailable or already cached.
        var token = _loads.Begin();

        // The index is captured before the await because the carousel may move during the
        // download. A bitmap that arrives late is still stored under the position it was requested
        // for.
        var index = _carousel.Index;
        if (!_carousel.CurrentIsAvailable)
        {
            ShowMessage(PhotoCarousel.UnavailableText);
            return;
        }

        // A cached bitmap skips the loading state and is shown straight away.
        if (!_loaded.TryGetValue(index, out var source))
        {
            ErrorText.Visibility = Visibility.Collapsed;
            ImageViewport.Visibility = Visibility.Collapsed;
            ImageControls.Visibility = Visibility.Collapsed;
            LoadingText.Visibility = Visibility.Visible;

            try
            {
                source = await LoadBitmapAsync(_carousel.Current.Url, token);
                _loaded[index] = source;
            }
            catch (Exception ex)
            {
                // A cancelled token means a newer ShowCurrent now owns the display, so the failure
                // is neither logged nor shown.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                Boost.App.Core.Logging.AppLog.Error("Stocktake: count photo failed to load", ex);
                ShowMessage("Failed to load photo: " + ex.Message);
                return;
            }

            // The download finished, but the user has moved on since; the bitmap stays cached but
            // is not shown.
            if (token.IsCancellationRequested)
            {
                return;
            }
        }

        PhotoImage.Source = source;
        LoadingText.Visibility = Visibility.Collapsed;
        ErrorText.Visibility = Visibility.Collapsed;
        ImageViewport.Visibility = Visibility.Visible;
        ImageControls.Visibility = Visibility.Visible;
        // Runs after the source is set, because ResetView does nothing while no bitmap is present.
        ResetView();
    }

    private void ShowMessage(string text)
    {
        LoadingText.Visibility = Visibility.Collapsed;
        ImageViewport.Visibility = Visibility.Collapsed;
        ImageControls.Visibility = Visibility.Collapsed;
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }

    private static async Task<BitmapSource> LoadBitmapAsync(string url, CancellationToken token)
    {
        var imageBytes = await HttpClient.GetByteArrayAsync(url, token);

        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(imageBytes))
        {
            bitmap.BeginInit();
            bitmap.StreamSource = stream;
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed as soon
            // as the using block ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
        }

        // Freezing makes the bitmap immutable, as WPF requires before a bitmap is wrapped in a
        // frozen TransformedBitmap.
        bitmap.Freeze();

        var rotation = GetExifRotation(imageBytes);
        if (rotation == 0)
        {
            return bitmap;
        }

        // Rotates the pixels themselves. For example, orientation 6 gives 90 degrees, so a
        // sideways portrait shot is shown upright.
        var transformed = new TransformedBitmap(bitmap, new RotateTransform(rotation));
        transformed.Freeze();
        return transformed;
    }

    /// <summary>
    /// Resets zoom and pan to the fitted state.
    ///
    /// <para>
    /// Used as much when the viewport resizes as when a new photo loads: a
    /// zoom or pan computed against the old bounds would otherwise leave the
    /// image translated far off-screen at the new size.
    /// </para>
    /// </summary>
    private void ResetView()
    {
        // SizeChanged can fire before any photo has loaded, or while a message is shown; in those
        // cases there is nothing to reset.
        if (PhotoImage.Source is not BitmapSource)
        {
            return;
        }

        _currentZoom = 1.0;
        ImageScale.ScaleX = 1;
        ImageScale.ScaleY = 1;
        ImageTranslate.X = 0;
        ImageTranslate.Y = 0;
        UpdateZoomText();
    }

    /// <summary>
    /// Reads the orientation tag a phone camera wrote so the viewer can turn
    /// the photo back upright — otherwise a portrait image opens sideways.
    /// </summary>
    private static double GetExifRotation(byte[] imageBytes)
    {
        try
        {
            using var stream = new MemoryStream(imageBytes);
            // DelayCreation avoids decoding the pixels, since only the first frame's metadata is
            // read.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            if (decoder.Frames.Count == 0)
            {
                return 0;
            }

            var meta = decoder.Frames[0].Metadata as BitmapMetadata;
            if (meta == null)
            {
                return 0;
            }

            // Tries the metadata policy name first, then the raw EXIF orientation tag, 274, in the
            // APP1 block.
            var o = (object?)meta.GetQuery("System.Photo.Orientation") ?? meta.GetQuery("/app1/ifd/{ushort=274}");
            if (o is not ushort orientation)
            {
                return 0;
            }

            // Only the three pure rotations are handled. Mirrored values and any value outside the
            // table give 0.
            return orientation switch
            {
                3 => 180,
                6 => 90,
                8 => 270,
                _ => 0
            };
        }
        catch
        {
            // A decode or metadata failure only means no rotation; the photo is still shown.
            return 0;
        }
    }

    private void ApplyZoom(double newZoom)
    {
        var old = _currentZoom;
        _currentZoom = Math.Clamp(newZoom, 1.0, MaxZoom);

        // Clamping can leave the zoom unchanged, for example zooming in at 5.0. In that case the
        // transforms are left as they are.
        if (Math.Abs(old - _currentZoom) < 0.001)
        {
            return;
        }

        // The pan offset grows in step with the scale. Going from 2.0 to 3.0 gives a ratio of 1.5,
        // so X = 40 becomes 60.
        var ratio = _currentZoom / old;
        ImageTranslate.X *= ratio;
        ImageTranslate.Y *= ratio;

        ImageScale.ScaleX = _currentZoom;
        ImageScale.ScaleY = _currentZoom;

        ClampTranslate();
        UpdateZoomText();
    }

    private void ClampTranslate()
    {
        var actualWidth = PhotoImage.ActualWidth;
        var actualHeight = PhotoImage.ActualHeight;
        // Before layout has run, the sizes are zero, so no bounds can be worked out.
        if (actualWidth <= 0 || actualHeight <= 0)
        {
            return;
        }

        // Limits the offset to half the extra width. At zoom 3 on a 400-wide image, maxX = 200 × 2
        // = 400. At zoom 1 the limit is 0, so the image cannot be panned.
        var maxX = (actualWidth / 2.0) * (_currentZoom - 1.0);
        var maxY = (actualHeight / 2.0) * (_currentZoom - 1.0);

        ImageTranslate.X = Math.Clamp(ImageTranslate.X, -maxX, maxX);
        ImageTranslate.Y = Math.Clamp(ImageTranslate.Y, -maxY, maxY);
    }

    private void UpdateZoomText()
    {
        // Shown as a whole percentage, so 1.25 displays as "125%".
        ZoomLevelText.Text = $"{_currentZoom * 100.0:F0}%";
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ApplyZoom(_currentZoom + ZoomStep);

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(_currentZoom - ZoomStep);

    private void ZoomReset_Click(object sender, RoutedEventArgs e) => ResetView();

    private void ImageViewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isPanning = true;
        _panStart = e.GetPosition(ImageViewport);
        _panStartX = ImageTranslate.X;
        _panStartY = ImageTranslate.Y;
        ImageViewport.Cursor = Cursors.ScrollAll;
        // Capturing the mouse keeps move and release events coming while the pointer is outside
        // the viewport.
        ImageViewport.CaptureMouse();
        e.Handled = true;
    }

    private void ImageViewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanning)
        {
            return;
        }

        _isPanning = false;
        ImageViewport.Cursor = Cursors.Hand;
        ImageViewport.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void ImageViewport_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning)
        {
            return;
        }

        var current = e.GetPosition(ImageViewport);
        // The drag is measured from the press point and added to the starting translation, then
        // clamped.
        ImageTranslate.X = _panStartX + (current.X - _panStart.X);
        ImageTranslate.Y = _panStartY + (current.Y - _panStart.Y);
        ClampTranslate();
    }

    private void ImageViewport_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the direction of the wheel is used, so each wheel event changes the zoom by exactly
        // one step.
        var delta = e.Delta > 0 ? ZoomStep : -ZoomStep;
        ApplyZoom(_currentZoom + delta);
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
