/*
 * The screenshot being edited: a base bitmap with the text items still editable on top, the undo
 * and redo history of those states, and the file it came from. Every edit works in source pixels
 * and makes a new state; CurrentImage is the base with its texts drawn in. Blur and the mask first
 * draw the texts into the base, so nothing they cover stays readable. Save writes a PNG.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenRecorder.Controls;

namespace ScreenRecorder.Editing;

public sealed class ScreenshotEditorDocument
{
    private readonly Stack<State> _undo = new();
    private readonly Stack<State> _redo = new();
    private State _state;
    /// <summary>
    /// The state last written by Save, or the loaded one; IsDirty compares by reference, so undoing
    /// back to it makes the document clean again.
    /// </summary>
    private State _saved;

    public ScreenshotEditorDocument(string filePath) : this(filePath, RecentMediaPanel.LoadBitmap(filePath))
    {
    }

    public ScreenshotEditorDocument(string filePath, BitmapSource image)
    {
        FilePath = filePath;
        // The first state has no texts, so its Image is the base itself and the document starts
        // clean.
        _state = _saved = new State(image, [], image);
    }

    public string FilePath { get; }
    public BitmapSource CurrentImage => _state.Image;
    public bool IsDirty => !ReferenceEquals(_state, _saved);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Crop(Int32Rect area)
    {
        // Crop cuts the base, not the composed image, so texts stay editable; each moves by the
        // crop origin, so a text at (120, 80) after a crop at (100, 50) sits at (20, 30).
        area = Clip(area);
        if (area.IsEmpty) return;
        var cropped = new CroppedBitmap(_state.Base, area);
        cropped.Freeze();
        Apply(cropped, _state.Texts.Select(t => t with { Position = new Point(t.Position.X - area.X, t.Position.Y - area.Y) }).ToList());
    }

    public void DrawArrow(Point start, Point end, Brush brush, double thickness) => Draw(context =>
    {
        var pen = NewPen(brush, thickness);
        context.DrawLine(pen, start, end);
        // The head lines run back from the tip toward the start; a shaft shorter than one pixel
        // has no direction, so only the shaft is drawn.
        var direction = start - end;
        if (direction.Length < 1) return;
        direction.Normalize();
        // The head grows with the pen but is never under 12 pixels: thickness 5 gives 20.
        var headLength = Math.Max(12, thickness * 4);
        foreach (var angle in new[] { 28.0, -28.0 })
            context.DrawLine(pen, end, end + headLength * Rotate(direction, angle));
    });

    public void DrawLine(Point start, Point end, Brush brush, double thickness) =>
        Draw(context => context.DrawLine(NewPen(brush, thickness), start, end));

    public void DrawFreehand(IReadOnlyList<Point> points, Brush brush, double thickness) => Draw(context =>
    {
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            // Needs at least one point; a single point becomes a segment to itself.
            figure.BeginFigure(points[0], false, false);
            figure.PolyLineTo(points.Count > 1 ? points.Skip(1).ToList() : [points[0]], true, true);
        }
        context.DrawGeometry(null, NewPen(brush, thickness), geometry);
    });

    public void DrawFrame(Int32Rect area, Brush brush, double thickness) => Draw(context =>
    {
        var rect = new Rect(area.X, area.Y, area.Width, area.Height);
        // Insets by half the pen so the stroke lies inside the area, capped at half the size: a
        // 100-pixel-wide area with thickness 10 is stroked at 5 to 95, covering 0 to 100.
        rect.Inflate(-Math.Min(thickness / 2, rect.Width / 2), -Math.Min(thickness / 2, rect.Height / 2));
        context.DrawRectangle(null, new Pen(brush, thickness) { LineJoin = PenLineJoin.Miter }, rect);
    });

    /// <summary>
    /// Black first, so a brush with transparent parts still hides what lies under it.
    /// </summary>
    public void FillArea(Int32Rect area, Brush brush)
    {
        var rect = new Rect(area.X, area.Y, area.Width, area.Height);
        // Paints on the composed image and drops the text list, so every text becomes pixels and
        // can no longer be edited.
        Apply(Render(_state.Image, [], context =>
        {
            context.DrawRectangle(Brushes.Black, null, rect);
            context.DrawRectangle(brush, null, rect);
        }), []);
    }

    public void BlurArea(Int32Rect area)
    {
        area = Clip(area);
        if (area.IsEmpty) return;
        var stride = area.Width * 4;
        var pixels = new byte[stride * area.Height];
        // Works on the composed image converted to Bgra32, so texts inside the area blur with the
        // rest; the result replaces the base and the text list is dropped.
        var source = new FormatConvertedBitmap(_state.Image, PixelFormats.Bgra32, null, 0);
        source.CopyPixels(area, pixels, stride, 0);
        // The radius scales with the area's shorter side but stays at least 3: a 240x120 area
        // gives 10, a 30x20 area gives 3.
        var radius = Math.Max(3, Math.Min(area.Width, area.Height) / 12);
        for (var pass = 0; pass < 3; pass++)
        {
            BoxBlur(pixels, area.Width, area.Height, radius, horizontal: true);
            BoxBlur(pixels, area.Width, area.Height, radius, horizontal: false);
        }
        // A copy of the whole converted image takes the blurred rectangle back at the same place.
        var result = new WriteableBitmap(source);
        result.WritePixels(area, pixels, stride, 0);
        result.Freeze();
        Apply(result, []);
    }

    /// <summary>
    /// A new text gets a fresh id and goes last, so it is drawn over, and hit-tested before, the
    /// earlier ones.
    /// </summary>
    public void DrawText(string text, Point position, Brush brush, double fontSize) =>
        Apply(_state.Base, [.. _state.Texts, new EditableText(Guid.NewGuid(), text, position, brush, fontSize)]);

    /// <summary>
    /// Keeps the list order, so the edited text stays at its depth; an unknown id still makes an
    /// undo step with nothing changed.
    /// </summary>
    public void UpdateText(Guid id, string text, Point position, Brush brush, double fontSize) =>
        Apply(_state.Base, _state.Texts.Select(t => t.Id == id ? t with { Text = text, Position = position, Brush = brush, FontSize = fontSize } : t).ToList());

    /// <summary>
    /// The topmost text whose box holds the point, in source pixels.
    /// </summary>
    public EditableText? HitTestText(Point point) =>
        _state.Texts.LastOrDefault(t => Format(t) is var format
            && new Rect(t.Position, new Size(format.WidthIncludingTrailingWhitespace, format.Height)).Contains(point));

    public BitmapSource PreviewWithoutText(Guid id) => Render(_state.Base, _state.Texts.Where(t => t.Id != id).ToList(), null);

    public bool Undo() => Step(_undo, _redo);

    public bool Redo() => Step(_redo, _undo);

    /// <summary>
    /// True replaces the file at FilePath; false writes a new file there and refuses to overwrite one.
    /// </summary>
    public void Save(bool replaceOriginal)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(CurrentImage));
        // The temporary file sits beside the target, and CreateNew with a fresh GUID means no
        // existing file is reused.
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                encoder.Save(stream);
            File.Move(temporary, FilePath, overwrite: replaceOriginal);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Only a completed move marks the state saved; on a throw the temporary file is deleted
        // and _saved is left as it was.
        _saved = _state;
    }

    /// <summary>
    /// Pushes the current state onto the other stack and takes the top of this one, so undo and
    /// redo mirror each other; an empty stack changes nothing and returns false.
    /// </summary>
    private bool Step(Stack<State> from, Stack<State> to)
    {
        if (from.Count == 0) return false;
        to.Push(_state);
        _state = from.Pop();
        return true;
    }

    /// <summary>
    /// Shapes go into the base under the texts, which stay editable and are drawn over them.
    /// </summary>
    private void Draw(Action<DrawingContext> draw) => Apply(Render(_state.Base, [], draw), _state.Texts);

    /// <summary>
    /// Any new edit clears redo, since the redone states would branch from an older one.
    /// </summary>
    private void Apply(BitmapSource image, IReadOnlyList<EditableText> texts)
    {
        _undo.Push(_state);
        _redo.Clear();
        _state = new State(image, texts, Render(image, texts, null));
    }

    private Int32Rect Clip(Int32Rect area)
    {
        // Clamps the origin into the base and the size to what remains: on an 800x600 base, (700,
        // 550, 300, 100) becomes (700, 550, 100, 50).
        var left = Math.Clamp(area.X, 0, _state.Base.PixelWidth);
        var top = Math.Clamp(area.Y, 0, _state.Base.PixelHeight);
        return new Int32Rect(left, top, Math.Clamp(area.Width, 0, _state.Base.PixelWidth - left), Math.Clamp(area.Height, 0, _state.Base.PixelHeight - top));
    }

    /// <summary>
    /// Draws at 96 dpi, so one unit is one source pixel.
    /// </summary>
    private static BitmapSource Render(BitmapSource image, IReadOnlyList<EditableText> texts, Action<DrawingContext>? draw)
    {
        // With nothing to draw the same bitmap is returned, so a state's Image can be its Base.
        if (texts.Count == 0 && draw is null) return image;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            draw?.Invoke(context);
            foreach (var text in texts) context.DrawText(Format(text), text.Position);
        }
        var bitmap = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Font size is in source pixels, as pixelsPerDip 1.0 matches the 96-dpi render; HitTestText
    /// measures with the same formatting that Render draws.
    /// </summary>
    private static FormattedText Format(EditableText text) => new(text.Text, CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight, new Typeface("Segoe UI"), text.FontSize, text.Brush, 1.0);

    private static Pen NewPen(Brush brush, double thickness) => new(brush, thickness)
    {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round,
        LineJoin = PenLineJoin.Round
    };

    private static Vector Rotate(Vector vector, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new Vector(vector.X * Math.Cos(radians) - vector.Y * Math.Sin(radians), vector.X * Math.Sin(radians) + vector.Y * Math.Cos(radians));
    }

    /// <summary>
    /// Blurs each row, or each column, with a running sum over 2*radius+1 samples, repeating edge
    /// pixels past the ends; each line is copied first so every average reads unblurred values.
    /// </summary>
    private static void BoxBlur(byte[] pixels, int width, int height, int radius, bool horizontal)
    {
        var lines = horizontal ? height : width;
        var length = horizontal ? width : height;
        var line = new byte[length * 4];
        for (var l = 0; l < lines; l++)
        {
            int Offset(int i) => horizontal ? (l * width + i) * 4 : (i * width + l) * 4;
            for (var i = 0; i < length; i++) Array.Copy(pixels, Offset(i), line, i * 4, 4);
            for (var channel = 0; channel < 4; channel++)
            {
                var sum = 0;
                // Seeds the window for position 0: with radius 3 it holds pixel 0 four times and
                // pixels 1 to 3, and is divided by 7.
                for (var i = -radius; i <= radius; i++) sum += line[Math.Clamp(i, 0, length - 1) * 4 + channel];
                for (var i = 0; i < length; i++)
                {
                    pixels[Offset(i) + channel] = (byte)(sum / (2 * radius + 1));
                    // Slides the window by adding the sample entering at i+radius+1 and removing
                    // the one leaving at i-radius, both clamped to the line.
                    sum += line[Math.Min(i + radius + 1, length - 1) * 4 + channel] - line[Math.Max(i - radius, 0) * 4 + channel];
                }
            }
        }
    }

    private sealed record State(BitmapSource Base, IReadOnlyList<EditableText> Texts, BitmapSource Image);
}
