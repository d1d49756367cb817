using TelraVan.Player.PlayableScript;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// A recorded pixel from a zoomed browser is a zoomed pixel. Every logical point the player
/// produces (the element centre, its corners, the viewport-adjustment resize) is converted
/// back to logical pixels here by dividing by the zoom.
/// </summary>
public static class RecordedCoordinates
{
    /// <summary>Step between browser zoom levels — 90 and 100.</summary>
    public const float ZoomTolerance = 0.1f;

    /// <summary>A few window borders — resolution drift, not a different window.</summary>
    public const int SizeTolerance = 50;

    /// <summary>How far the corner points sit inside the element's edges.</summary>
    private const int CornerInset = 5;

    /// <summary>
    /// The stored zoom multiplier, guarded against a zero or negative stored level.
    /// </summary>
    public static float EffectiveZoom(ElementLocationData locationData)
    {
        // A zero or negative stored level falls back to 1, so no division below ever divides by
        // zero or flips a sign.
        return locationData.BrowserZoomLevel > 0 ? locationData.BrowserZoomLevel : 1f;
    }

    /// <summary>
    /// The recorded rectangle back in logical pixels, so the centre and the corners are
    /// computed from the same figures. Falls back to the click point when the element
    /// position was never stored.
    /// </summary>
    public static (int X, int Y, int Width, int Height) ToLogical(
        ElementLocationData locationData)
    {
        if (locationData is null)
        {
            throw new ArgumentNullException(nameof(locationData));
        }

        float zoom = EffectiveZoom(locationData);
        int x = locationData.ElementX;
        int y = locationData.ElementY;

        // An element X of exactly 0 is read as never stored, so an element truly at the left edge
        // is replaced by the click point when one exists.
        if (x == 0 && locationData.ClickX is > 0)
        {
            x = locationData.ClickX.Value;
        }

        if (y == 0 && locationData.ClickY is > 0)
        {
            y = locationData.ClickY.Value;
        }

        // The casts truncate toward zero: 255 at zoom 0.9 gives 283.33, so 283.
        return ((int)(x / zoom),
                (int)(y / zoom),
                (int)(locationData.ElementWidth / zoom),
                (int)(locationData.ElementHeight / zoom));
    }

    /// <summary>Centre of the recorded element, in logical pixels.</summary>
    public static (int X, int Y) CentreOf(ElementLocationData locationData)
    {
        return CentreOfRect(ToLogical(locationData));
    }

    /// <summary>The four corners of the recorded element, in logical pixels.</summary>
    public static (int X, int Y)[] CornersOf(ElementLocationData locationData)
    {
        return CornersOfRect(ToLogical(locationData));
    }

    /// <summary>
    /// Comparing the zoom to what the record stored rather than to a fixed 100 keeps a
    /// recording made at 90% working — it is read back the same way it was taken.
    /// </summary>
    public static bool NeedsViewportAdjustment(
        ElementLocationData locationData,
        double currentWidth,
        double currentHeight,
        double currentZoom)
    {
        // All three checks are strict, so a drift equal to the tolerance still counts as
        // unchanged; zoom 1.0 against a recorded 0.9 is just within it.
        bool zoomDrifted = Math.Abs(currentZoom - EffectiveZoom(locationData)) > ZoomTolerance;
        bool widthDrifted = Math.Abs(currentWidth - locationData.ScreenWidth) > SizeTolerance;
        bool heightDrifted = Math.Abs(currentHeight - locationData.ScreenHeight) > SizeTolerance;

        return zoomDrifted || widthDrifted || heightDrifted;
    }

    /// <summary>
    /// <para>
    /// The recorded element position translated into the CURRENT viewport: the rectangle
    /// from <see cref="ToLogical"/>, scaled by the actual viewport over the recorded
    /// resolution. The width and height ratios are independent, so a recorded window with a
    /// slightly different aspect still lands on the right place. When no recorded
    /// resolution was stored the logical rectangle is returned unchanged.
    /// </para>
    /// <para>
    /// Pass the viewport the page reported AFTER the resize — scaling by anything else
    /// pushes the element off screen in the direction the window actually changed.
    /// </para>
    /// </summary>
    public static (int X, int Y, int Width, int Height) ViewportAdjusted(
        ElementLocationData locationData,
        double actualWidth,
        double actualHeight)
    {
        if (locationData is null)
        {
            throw new ArgumentNullException(nameof(locationData));
        }

        var (x, y, width, height) = ToLogical(locationData);

        // With no recorded resolution there is no ratio to scale by, and dividing by zero is
        // avoided.
        if (locationData.ScreenWidth <= 0 || locationData.ScreenHeight <= 0)
        {
            return (x, y, width, height);
        }

        // Example: recorded 1920 wide, actual 1280, gives 0.667, so a logical X of 300 becomes
        // 200.
        double horizontalRatio = actualWidth / locationData.ScreenWidth;
        double verticalRatio = actualHeight / locationData.ScreenHeight;

        return ((int)(x * horizontalRatio),
                (int)(y * verticalRatio),
                (int)(width * horizontalRatio),
                (int)(height * verticalRatio));
    }

    /// <summary>Centre of a logical rectangle.</summary>
    public static (int X, int Y) CentreOfRect(int x, int y, int width, int height)
    {
        // Integer halves round down, so a width of 7 puts the centre 3 pixels in.
        return (x + width / 2, y + height / 2);
    }

    /// <summary>The rectangle's four corners, inset a little from its edges.</summary>
    public static (int X, int Y)[] CornersOfRect(int x, int y, int width, int height)
    {
        // Order is top-left, top-right, bottom-left, bottom-right. An element narrower than 10
        // pixels gets corners that cross over each other.
        return
        [
            (x + CornerInset, y + CornerInset),
            (x + width - CornerInset, y + CornerInset),
            (x + CornerInset, y + height - CornerInset),
            (x + width - CornerInset, y + height - CornerInset)
        ];
    }

    private static (int X, int Y) CentreOfRect((int X, int Y, int Width, int Height) box)
    {
        return CentreOfRect(box.X, box.Y, box.Width, box.Height);
    }

    private static (int X, int Y)[] CornersOfRect((int X, int Y, int Width, int Height) box)
    {
        return CornersOfRect(box.X, box.Y, box.Width, box.Height);
    }
}
