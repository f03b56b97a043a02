/*
 * Copies a webcam image into a captured screen frame's BGRA buffer, scaled to the rectangle the
 * camera overlay covers on screen and clipped to that display. Composite first turns the overlay's
 * screen position into coordinates relative to the display. It then gets the camera pixel region
 * to sample from GetSourceCrop and maps each covered screen pixel back to one camera pixel by
 * nearest-neighbour sampling. The screen buffer is indexed as Width*4 bytes per row, while camera
 * rows are stepped by the camera frame's own Stride.
 */
namespace ScreenRecorder.Capture;

public static class CameraFrameCompositor
{
    public static void Composite(VideoFrame screenFrame, CaptureDisplay display, CameraOverlayFrame cameraFrame)
    {
        // A zero or negative overlay or camera size means there is nothing to draw; the
        // ScreenWidth and ScreenHeight checks also keep the divisions in the sampling loops away
        // from zero.
        if (cameraFrame.ScreenWidth <= 0 || cameraFrame.ScreenHeight <= 0 || cameraFrame.PixelWidth <= 0 || cameraFrame.PixelHeight <= 0)
        {
            return;
        }

        // For example, an overlay at screen x 1950 on a display whose left edge is 1920 lands at
        // column 30 of this frame.
        var destinationLeft = cameraFrame.ScreenLeft - display.Left;
        var destinationTop = cameraFrame.ScreenTop - display.Top;
        var clippedLeft = Math.Max(0, destinationLeft);
        var clippedTop = Math.Max(0, destinationTop);
        var clippedRight = Math.Min(screenFrame.Width, destinationLeft + cameraFrame.ScreenWidth);
        var clippedBottom = Math.Min(screenFrame.Height, destinationTop + cameraFrame.ScreenHeight);

        // The clipped rectangle is empty when the overlay lies wholly outside this display.
        if (clippedLeft >= clippedRight || clippedTop >= clippedBottom)
        {
            return;
        }

        GetSourceCrop(cameraFrame, out var sourceLeft, out var sourceTop, out var sourceWidth, out var sourceHeight);

        for (var screenY = clippedTop; screenY < clippedBottom; screenY++)
        {
            var cameraDestinationY = screenY - destinationTop;
            // Integer scaling from overlay rows to crop rows; with sourceTop 40, sourceHeight 400
            // and ScreenHeight 200, overlay row 50 samples camera row 40 + 50*400/200 = 140.
            var sampledCameraY = sourceTop + (cameraDestinationY * sourceHeight / cameraFrame.ScreenHeight);
            sampledCameraY = Math.Clamp(sampledCameraY, 0, cameraFrame.PixelHeight - 1);

            for (var screenX = clippedLeft; screenX < clippedRight; screenX++)
            {
                var cameraDestinationX = screenX - destinationLeft;
                var sampledCameraX = sourceLeft + (cameraDestinationX * sourceWidth / cameraFrame.ScreenWidth);
                sampledCameraX = Math.Clamp(sampledCameraX, 0, cameraFrame.PixelWidth - 1);

                var sourceOffset = (sampledCameraY * cameraFrame.Stride) + (sampledCameraX * 4);
                var destinationOffset = ((screenY * screenFrame.Width) + screenX) * 4;

                screenFrame.BgraPixels[destinationOffset] = cameraFrame.BgraPixels[sourceOffset];
                screenFrame.BgraPixels[destinationOffset + 1] = cameraFrame.BgraPixels[sourceOffset + 1];
                screenFrame.BgraPixels[destinationOffset + 2] = cameraFrame.BgraPixels[sourceOffset + 2];
                // Alpha is forced to 255, so the overlay is always opaque whatever alpha the
                // camera bytes carry.
                screenFrame.BgraPixels[destinationOffset + 3] = 255;
            }
        }
    }

    private static void GetSourceCrop(CameraOverlayFrame frame, out int left, out int top, out int width, out int height)
    {
        // SourceCrop holds fractions of the camera image; Left 0.25 on a 640-pixel-wide image
        // gives column 160, and width is clamped to 1..(PixelWidth - left) so the crop never runs
        // past the image edge.
        left = Math.Clamp((int)Math.Round(frame.SourceCrop.Left * frame.PixelWidth), 0, frame.PixelWidth - 1);
        top = Math.Clamp((int)Math.Round(frame.SourceCrop.Top * frame.PixelHeight), 0, frame.PixelHeight - 1);
        width = Math.Clamp((int)Math.Round(frame.SourceCrop.Width * frame.PixelWidth), 1, frame.PixelWidth - left);
        height = Math.Clamp((int)Math.Round(frame.SourceCrop.Height * frame.PixelHeight), 1, frame.PixelHeight - top);
    }
}
