/*
 * Shows a screenshot scaled to fit its scroll viewer and turns mouse gestures on an overlay canvas
 * into edits given in source-pixel coordinates. SetImage stores the bitmap and a packed BGRA copy
 * of its pixels, which the crop loupe samples. UpdateSurfaceSize then fits the surface and drops
 * any selection, preview or open text editor, because those live in canvas units. Mouse down, move
 * and up on SelectionCanvas drive one gesture whose meaning depends on ActiveTool and, for the
 * Crop tool, on a CropInteraction state that the handles, the selection rectangle and the canvas
 * set between them. Finished gestures leave through the AnnotationCreated, AreaCreated and
 * TextCreated events, while a crop selection stays live until it is applied or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ScreenRecorder.Editing;

namespace ScreenRecorder.Controls;

public partial class ImageEditorViewport : UserControl
{
    /// <summary>
    /// Image being edited. It is null until SetImage runs, and most handlers return early while it
    /// is null.
    /// </summary>
    private BitmapSource? _source;
    /// <summary>
    /// Tightly packed BGRA copy of _source with stride PixelWidth*4, read directly by
    /// CreateCropMagnifierBitmap.
    /// </summary>
    private byte[]? _sourceBgraPixels;
    /// <summary>
    /// Canvas-space points of the current freehand, line or arrow gesture. They are converted to
    /// source pixels only when the gesture ends.
    /// </summary>
    private readonly List<Point> _gesturePoints = [];
    /// <summary>
    /// Clamped canvas point where the current new gesture began. It anchors rectangle drawing and
    /// the line and arrow previews.
    /// </summary>
    private Point _gestureStart;
    /// <summary>
    /// True from a mouse down that captured the canvas until the matching release. While it is
    /// false, MouseMove only updates the loupe.
    /// </summary>
    private bool _isDragging;
    private bool _isMovingText;
    /// <summary>
    /// Pointer position inside TextEditorHost at grab time. It is subtracted during the drag so the
    /// popup does not jump under the pointer.
    /// </summary>
    private Point _textDragOffset;
    /// <summary>
    /// Handle that last shaped the crop. It decides which handle is drawn fully opaque and where
    /// the action panel anchors after a move.
    /// </summary>
    private CropCorner _activeCropCorner = CropCorner.BottomRight;
    /// <summary>
    /// State of the Crop tool gesture: New while a fresh rectangle is drawn, Resize or Move while a
    /// handle or the rectangle is dragged, None in between.
    /// </summary>
    private CropInteraction _cropInteraction;
    /// <summary>
    /// Current crop rectangle in canvas units. Rect.Empty means no crop is shown, which both the
    /// handle and rectangle drag handlers check.
    /// </summary>
    private Rect _cropBounds;
    /// <summary>
    /// Snapshots taken when a resize or move starts. Each drag frame is computed from these rather
    /// than from the previous frame, so rounding does not build up.
    /// </summary>
    private Rect _cropResizeStartBounds;
    private Rect _cropMoveStartBounds;
    private Point _cropMovePointerStart;
    /// <summary>
    /// Side of the square pixel block the loupe samples. It is odd so the pointer pixel sits
    /// exactly in the middle, with 7 pixels on each side.
    /// </summary>
    private const int CropMagnifierSourceSize = 15;
    private const double CropMagnifierOffset = 22;
    /// <summary>
    /// Text popup geometry as the code uses it: HorizontalOffset + 9 and VerticalOffset + 33 give
    /// the canvas point of the text origin, and the chrome sizes are added to the measured text to
    /// size the host border.
    /// </summary>
    private const double TextEditorContentOffsetX = 9;
    private const double TextEditorContentOffsetY = 33;
    private const double TextEditorChromeWidth = 26;
    private const double TextEditorChromeHeight = 40;
    private const double TextEditorMinimumWidth = 126;
    /// <summary>
    /// Id of the existing text item being re-edited, or null when the popup creates new text. It is
    /// sent back as EditId.
    /// </summary>
    private Guid? _editingTextId;
    /// <summary>
    /// Brush for the open text: the edited item's own brush, or AnnotationBrush for new text.
    /// </summary>
    private Brush? _textBrush;
    private Brush _annotationBrush = new SolidColorBrush(Color.FromRgb(138, 110, 175));
    /// <summary>
    /// Thickness in source pixels. Previews multiply it by the display scale and keep at least 1.5
    /// canvas units.
    /// </summary>
    public double AnnotationThickness { get; set; } = 6;
    public double TextFontSize { get; set; } = 32;
    public bool ShowCropActionPanel { get; set; } = true;
    /// <summary>
    /// Canvas units kept free around the fitted image inside the scroller.
    /// </summary>
    public double FitMargin { get; set; } = 20;

    public event EventHandler? SelectionChanged;
    public event EventHandler<AnnotationCreatedEventArgs>? AnnotationCreated;
    public event EventHandler<AreaCreatedEventArgs>? AreaCreated;
    public event EventHandler<TextCreatedEventArgs>? TextCreated;
    public event EventHandler? CropApplyRequested;
    public event EventHandler? CropCancelRequested;
    /// <summary>
    /// Crop area in source pixels, kept in step with _cropBounds by SetCropBounds. It is null when
    /// nothing is selected.
    /// </summary>
    public Int32Rect? SelectedPixelArea { get; private set; }
    public EditorTool ActiveTool { get; private set; }

    public Brush AnnotationBrush
    {
        get => _annotationBrush;
        // Null is rejected, so every preview always has a stroke brush.
        set => _annotationBrush = value ?? throw new ArgumentNullException(nameof(value));
    }

    public Color AnnotationColor
    {
        // A brush that is not a SolidColorBrush reads back as White, so a gradient set through
        // AnnotationBrush does not round-trip through this property.
        get => _annotationBrush is SolidColorBrush brush ? brush.Color : Colors.White;
        // Setting a color replaces whatever brush was set before, including a gradient.
        set => _annotationBrush = new SolidColorBrush(value);
    }

    public ScreenshotEditorDocument? Document { get; set; }
    public bool IsTextEditorOpen => TextEditorPopup.IsOpen;

    /// <summary>
    /// Lets the host finish an open text edit through the same path as the Apply button.
    /// CommitTextEditor discards text that is only whitespace.
    /// </summary>
    public void CommitPendingText()
    {
        if (TextEditorPopup.IsOpen)
            CommitTextEditor();
    }

    /// <summary>
    /// Only a crop of at least 2x2 source pixels raises CropApplyRequested. The event carries no
    /// area, so handlers have to read SelectedPixelArea themselves.
    /// </summary>
    public void ApplyCropSelection()
    {
        if (ActiveTool == EditorTool.Crop && SelectedPixelArea is { Width: >= 2, Height: >= 2 })
            CropApplyRequested?.Invoke(this, EventArgs.Empty);
    }

    public ImageEditorViewport() => InitializeComponent();

    /// <summary>
    /// Switching tools drops any selection, half-drawn preview and open text editor, so no state
    /// from the previous tool carries into the next gesture.
    /// </summary>
    public void SetTool(EditorTool tool)
    {
        ActiveTool = tool;
        ClearSelection();
        ClearAnnotationPreview();
        CancelTextEditor();
    }

    /// <summary>
    /// Stores the image, converts it to Bgra32 only when needed and copies every pixel once for the
    /// loupe. It then resets all interaction state and refits the surface.
    /// </summary>
    public void SetImage(BitmapSource source)
    {
        _source = source;
        BitmapSource bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // Checked arithmetic makes an oversized image throw OverflowException rather than allocate
        // a wrong-sized buffer. For example, 1920x1080 gives 8,294,400 bytes at stride 7,680.
        _sourceBgraPixels = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        bgra.CopyPixels(_sourceBgraPixels, checked(source.PixelWidth * 4), 0);
        PreviewImage.Source = source;
        ClearSelection();
        ClearAnnotationPreview();
        CancelTextEditor();
        // UpdateSurfaceSize also clears this state, but it returns early while the scroller has no
        // size, so the explicit clears above are still needed.
        UpdateSurfaceSize();
    }

    /// <summary>
    /// Returns the displayed image rectangle in another element's coordinates. It returns
    /// Rect.Empty until layout has given the image a size.
    /// </summary>
    public Rect GetImageBoundsRelativeTo(UIElement relativeTo)
    {
        if (PreviewImage.ActualWidth <= 0 || PreviewImage.ActualHeight <= 0)
            return Rect.Empty;

        var origin = PreviewImage.TranslatePoint(new Point(0, 0), relativeTo);
        return new Rect(origin, new Size(PreviewImage.ActualWidth, PreviewImage.ActualHeight));
    }

    /// <summary>
    /// Maps a source-pixel area to screen bounds using the surface-to-pixel scale, then translates
    /// it from the canvas origin. For example, a 1000-pixel-wide image shown 500 wide gives a scale
    /// of 0.5, so X 200 and Width 100 become 100 and 50.
    /// </summary>
    public Rect GetPixelAreaBoundsRelativeTo(Int32Rect area, UIElement relativeTo)
    {
        if (_source is null || ImageSurface.ActualWidth <= 0 || ImageSurface.ActualHeight <= 0)
            return Rect.Empty;

        double scaleX = ImageSurface.ActualWidth / _source.PixelWidth;
        double scaleY = ImageSurface.ActualHeight / _source.PixelHeight;
        var origin = SelectionCanvas.TranslatePoint(
            new Point(area.X * scaleX, area.Y * scaleY),
            relativeTo);

        return new Rect(origin, new Size(area.Width * scaleX, area.Height * scaleY));
    }

    /// <summary>
    /// Restores a crop selection given in source pixels. Areas smaller than 2x2 are ignored, and
    /// the action panel anchors at the bottom-right corner.
    /// </summary>
    public void SetCropSelection(Int32Rect area)
    {
        if (_source is null || area.Width < 2 || area.Height < 2)
            return;

        double scaleX = ImageSurface.ActualWidth / _source.PixelWidth;
        double scaleY = ImageSurface.ActualHeight / _source.PixelHeight;
        Rect bounds = new(
            area.X * scaleX,
            area.Y * scaleY,
            area.Width * scaleX,
            area.Height * scaleY);

        // ConfigureAreaPreview styles the rectangle by ActiveTool, so the dashed crop look appears
        // only while the Crop tool is active.
        ConfigureAreaPreview();
        SelectionRectangle.Visibility = Visibility.Visible;
        SetCropBounds(bounds, area, bounds.BottomRight);
    }

    /// <summary>
    /// Resets all crop state. It raises SelectionChanged even when nothing was selected.
    /// </summary>
    public void ClearSelection()
    {
        SelectedPixelArea = null;
        SelectionRectangle.Visibility = Visibility.Collapsed;
        CropActionPanel.Visibility = Visibility.Collapsed;
        CropMagnifier.Visibility = Visibility.Collapsed;
        HideCropHandles();
        _cropInteraction = CropInteraction.None;
        _cropBounds = Rect.Empty;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateSurfaceSize();

    /// <summary>
    /// Fits the image inside the scroller, less FitMargin, keeping the aspect ratio. For example, a
    /// 1220x720 scroller with a margin of 20 and a 1920x1080 image gives zoom min(0.625, 0.648) =
    /// 0.625, so the surface is 1200x675. Every resize drops selections and previews because they
    /// are stored in canvas units that would no longer line up with the image.
    /// </summary>
    private void UpdateSurfaceSize()
    {
        if (_source is null || Scroller.ActualWidth <= 0 || Scroller.ActualHeight <= 0)
            return;

        double width = Math.Max(1, Scroller.ActualWidth - FitMargin);
        double height = Math.Max(1, Scroller.ActualHeight - FitMargin);
        double zoom = Math.Min(width / _source.PixelWidth, height / _source.PixelHeight);

        ImageSurface.Width = Math.Max(1, _source.PixelWidth * zoom);
        ImageSurface.Height = Math.Max(1, _source.PixelHeight * zoom);
        ClearSelection();
        ClearAnnotationPreview();
        CancelTextEditor();
    }

    /// <summary>
    /// Starts a gesture. The Text tool opens the editor at the click and never starts a drag. Every
    /// other tool captures the mouse, so moves and the release still arrive when the pointer leaves
    /// the canvas, and shows a preview for its tool. Any tool not named in the branches falls
    /// through to the arrow preview.
    /// </summary>
    private void SelectionCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_source is null) return;

        // Clamped so that a gesture starting at an edge still maps inside the image.
        _gestureStart = Clamp(e.GetPosition(SelectionCanvas));
        if (ActiveTool == EditorTool.Crop)
        {
            // Forgetting the old rectangle first lets the loupe choose a position without avoiding
            // it.
            _cropBounds = Rect.Empty;
            UpdateCropMagnifier(_gestureStart);
        }

        if (ActiveTool == EditorTool.Text)
        {
            ShowTextEditor(_gestureStart);
            e.Handled = true;
            return;
        }

        _gesturePoints.Clear();
        _gesturePoints.Add(_gestureStart);
        _isDragging = true;

        if (ActiveTool == EditorTool.Crop)
        {
            _cropInteraction = CropInteraction.New;
            // SetCropBounds shows the handles and the action panel again when the gesture ends.
            HideCropHandles();
            CropActionPanel.Visibility = Visibility.Collapsed;
        }

        SelectionCanvas.CaptureMouse();

        if (ActiveTool is EditorTool.Crop or EditorTool.Redact or EditorTool.Blur or EditorTool.Frame)
        {
            ConfigureAreaPreview();
            SelectionRectangle.Visibility = Visibility.Visible;
            DrawSelection(_gestureStart, _gestureStart);
        }
        else if (ActiveTool == EditorTool.Freehand)
        {
            ConfigurePreview(FreehandPreview);
            FreehandPreview.Points.Clear();
            FreehandPreview.Points.Add(_gestureStart);
            FreehandPreview.Visibility = Visibility.Visible;
        }
        else if (ActiveTool == EditorTool.Line)
        {
            ConfigurePreview(ArrowPreview);
            DrawLinePreview(_gestureStart, _gestureStart);
        }
        else
        {
            ConfigurePreview(ArrowPreview);
            ConfigurePreview(ArrowHeadOne);
            ConfigurePreview(ArrowHeadTwo);
            DrawArrowPreview(_gestureStart, _gestureStart);
        }

        e.Handled = true;
    }

    private void SelectionCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        // For the Crop tool the loupe follows the pointer even when no button is held, so the user
        // can aim before pressing.
        Point end = Clamp(e.GetPosition(SelectionCanvas));
        if (ActiveTool == EditorTool.Crop)
            UpdateCropMagnifier(end);

        if (!_isDragging) return;

        // Move and Resize are tested before the generic rectangle branch, because Crop also
        // matches that branch.
        if (ActiveTool == EditorTool.Crop && _cropInteraction == CropInteraction.Move)
            MoveCropSelection(end);
        else if (ActiveTool == EditorTool.Crop && _cropInteraction == CropInteraction.Resize)
            ResizeCropSelection(end);
        else if (ActiveTool is EditorTool.Crop or EditorTool.Redact or EditorTool.Blur or EditorTool.Frame)
            DrawSelection(_gestureStart, end);
        else if (ActiveTool == EditorTool.Freehand)
        {
            var previous = _gesturePoints[^1];
            // Points closer than one canvas unit to the last kept point are skipped, which thins
            // the stroke without visibly changing it.
            if ((end - previous).Length >= 1)
            {
                _gesturePoints.Add(end);
                FreehandPreview.Points.Add(end);
            }
        }
        else if (ActiveTool == EditorTool.Line)
            DrawLinePreview(_gestureStart, end);
        else
            DrawArrowPreview(_gestureStart, end);
    }

    /// <summary>
    /// Ends the gesture. Line and arrow gestures end with just their start and release points, and
    /// freehand keeps every accepted point plus the release point if it moved. The points are
    /// converted to source pixels before ClearAnnotationPreview empties _gesturePoints, and only
    /// then does AnnotationCreated fire.
    /// </summary>
    private void SelectionCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging || _source is null) return;

        _isDragging = false;
        SelectionCanvas.ReleaseMouseCapture();
        Point end = Clamp(e.GetPosition(SelectionCanvas));
        if (ActiveTool == EditorTool.Crop && _cropInteraction == CropInteraction.Move)
        {
            // Each move frame has already set the bounds, so only the action panel is re-anchored
            // to the active handle.
            _cropInteraction = CropInteraction.None;
            PositionCropActions(GetCropCornerPoint(_cropBounds, _activeCropCorner));
        }
        else if (ActiveTool == EditorTool.Crop && _cropInteraction == CropInteraction.Resize)
        {
            // Applies the release position once more, in case it differs from the last move event.
            ResizeCropSelection(end);
            _cropInteraction = CropInteraction.None;
        }
        else if (ActiveTool is EditorTool.Crop or EditorTool.Redact or EditorTool.Blur or EditorTool.Frame)
            CompleteArea(end);
        else
        {
            if (ActiveTool == EditorTool.Freehand)
            {
                var previous = _gesturePoints[^1];
                if ((previous - end).Length >= 1) _gesturePoints.Add(end);
            }
            else
                _gesturePoints.Add(end);
            Point[] points = _gesturePoints.Select(ToPixelPoint).ToArray();
            ClearAnnotationPreview();
            AnnotationCreated?.Invoke(this, new AnnotationCreatedEventArgs(ActiveTool, points));
        }

        e.Handled = true;
    }

    /// <summary>
    /// Converts the drawn rectangle to source pixels. The Crop tool keeps it as a live crop
    /// selection, while the other rectangle tools hand it out at once through AreaCreated.
    /// </summary>
    private void CompleteArea(Point end)
    {
        DrawSelection(_gestureStart, end);

        // Snap UNDER (floor) at the top-left border and OVER (ceil) at the
        // bottom-right border, so the rounding grows the selection outward and
        // can never leave a thin sliver of the source image peeking out as a
        // stray line along the right/bottom of the captured region.
        double left = Math.Min(_gestureStart.X, end.X);
        double top = Math.Min(_gestureStart.Y, end.Y);
        double right = Math.Max(_gestureStart.X, end.X);
        double bottom = Math.Max(_gestureStart.Y, end.Y);

        Point pixelStart = ToPixelPoint(new Point(left, top));
        Point pixelEnd = ToPixelPoint(new Point(right, bottom));
        // For example, with a 1000-pixel-wide image shown 400 wide, canvas X 10.3 to 50.1 maps to
        // pixels 25.75 to 125.25, which gives X 25, right edge 126 and width 101.
        int startX = (int)Math.Floor(pixelStart.X);
        int startY = (int)Math.Floor(pixelStart.Y);
        // Clamping the end between the start and the image edge keeps width and height
        // non-negative. The start needs no clamp because gesture points are already clamped to the
        // canvas.
        int endX = Math.Clamp((int)Math.Ceiling(pixelEnd.X), startX, _source!.PixelWidth);
        int endY = Math.Clamp((int)Math.Ceiling(pixelEnd.Y), startY, _source.PixelHeight);
        Int32Rect area = new(startX, startY, endX - startX, endY - startY);

        if (ActiveTool == EditorTool.Crop)
        {
            // The corner the pointer finished on becomes the active handle; for example, dragging
            // up and to the left makes TopLeft active.
            _activeCropCorner = GetCorner(_gestureStart, end);
            SetCropBounds(new Rect(new Point(left, top), new Point(right, bottom)), area, end);
            _cropInteraction = CropInteraction.None;
        }
        else
        {
            // Non-crop tools hide the rectangle and report the area as it is, even when it has
            // zero size.
            SelectionRectangle.Visibility = Visibility.Collapsed;
            AreaCreated?.Invoke(this, new AreaCreatedEventArgs(ActiveTool, area));
        }
    }

    /// <summary>
    /// Pressing inside an existing crop starts a move. Marking the event handled keeps the canvas
    /// handler from starting a new selection.
    /// </summary>
    private void SelectionRectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ActiveTool != EditorTool.Crop || SelectedPixelArea is null || _cropBounds.IsEmpty) return;

        _cropInteraction = CropInteraction.Move;
        _cropMovePointerStart = Clamp(e.GetPosition(SelectionCanvas));
        UpdateCropMagnifier(_cropMovePointerStart);
        _cropMoveStartBounds = _cropBounds;
        _isDragging = true;
        SelectionCanvas.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Each handle's Tag names a CropCorner member and is parsed to find the active handle. Senders
    /// without a parsable tag are ignored.
    /// </summary>
    private void CropHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ActiveTool != EditorTool.Crop
            || _cropBounds.IsEmpty
            || sender is not FrameworkElement { Tag: string tag }
            || !Enum.TryParse(tag, out CropCorner corner))
            return;

        _activeCropCorner = corner;
        _cropResizeStartBounds = _cropBounds;
        Point pointer = Clamp(e.GetPosition(SelectionCanvas));
        UpdateCropMagnifier(pointer);
        _cropInteraction = CropInteraction.Resize;
        CropActionPanel.Visibility = Visibility.Collapsed;
        // This hides them only until the first move, because ResizeCropSelection calls
        // SetCropBounds, which shows them again.
        HideCropHandles();
        _isDragging = true;
        SelectionCanvas.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Moves only the edges that belong to the active handle and keeps each at least one canvas
    /// unit from the opposite edge. A handle dragged past the far side therefore stops there
    /// instead of flipping the rectangle. For example, BottomRight with left 100 and pointer X 40
    /// gives right 101.
    /// </summary>
    private void ResizeCropSelection(Point pointer)
    {
        double left = _cropResizeStartBounds.Left;
        double top = _cropResizeStartBounds.Top;
        double right = _cropResizeStartBounds.Right;
        double bottom = _cropResizeStartBounds.Bottom;

        switch (_activeCropCorner)
        {
            case CropCorner.TopLeft:
                left = Math.Min(pointer.X, right - 1);
                top = Math.Min(pointer.Y, bottom - 1);
                break;
            case CropCorner.Top:
                top = Math.Min(pointer.Y, bottom - 1);
                break;
            case CropCorner.TopRight:
                right = Math.Max(pointer.X, left + 1);
                top = Math.Min(pointer.Y, bottom - 1);
                break;
            case CropCorner.Right:
                right = Math.Max(pointer.X, left + 1);
                break;
            case CropCorner.BottomRight:
                right = Math.Max(pointer.X, left + 1);
                bottom = Math.Max(pointer.Y, top + 1);
                break;
            case CropCorner.Bottom:
                bottom = Math.Max(pointer.Y, top + 1);
                break;
            case CropCorner.BottomLeft:
                left = Math.Min(pointer.X, right - 1);
                bottom = Math.Max(pointer.Y, top + 1);
                break;
            case CropCorner.Left:
                left = Math.Min(pointer.X, right - 1);
                break;
        }

        Rect bounds = new(new Point(left, top), new Point(right, bottom));
        SetCropBounds(bounds, ToPixelArea(bounds), pointer);
    }

    /// <summary>
    /// Shifts the starting rectangle by the pointer delta and clamps it so it stays wholly on the
    /// canvas at the same size. For example, on a 400-wide canvas a 150-wide crop starting at left
    /// 200, moved by 100, stops at left 250.
    /// </summary>
    private void MoveCropSelection(Point pointer)
    {
        Vector delta = pointer - _cropMovePointerStart;
        double left = Math.Clamp(
            _cropMoveStartBounds.Left + delta.X,
            0,
            Math.Max(0, SelectionCanvas.ActualWidth - _cropMoveStartBounds.Width));
        double top = Math.Clamp(
            _cropMoveStartBounds.Top + delta.Y,
            0,
            Math.Max(0, SelectionCanvas.ActualHeight - _cropMoveStartBounds.Height));

        Rect bounds = new(left, top, _cropMoveStartBounds.Width, _cropMoveStartBounds.Height);
        SetCropBounds(bounds, ToPixelArea(bounds), GetCropCornerPoint(bounds, _activeCropCorner));
    }

    /// <summary>
    /// Single place that keeps _cropBounds, SelectedPixelArea, the drawn rectangle, the handles and
    /// the action panel in step. Selections under 2x2 pixels hide the handles and the panel. It
    /// raises SelectionChanged on every call, including every drag frame.
    /// </summary>
    private void SetCropBounds(Rect bounds, Int32Rect area, Point activePoint)
    {
        _cropBounds = bounds;
        SelectedPixelArea = area;
        DrawSelection(bounds.TopLeft, bounds.BottomRight);
        UpdateCropHandles(bounds);
        PositionCropActions(activePoint);

        bool hasArea = area.Width >= 2 && area.Height >= 2;
        CropActionPanel.Visibility = hasArea && ShowCropActionPanel
            ? Visibility.Visible
            : Visibility.Collapsed;
        SetCropHandlesVisibility(hasArea ? Visibility.Visible : Visibility.Collapsed);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    // UNDER at the top-left border, OVER at the bottom-right — see CompleteArea.
    private Int32Rect ToPixelArea(Rect bounds)
    {
        Point start = ToPixelPoint(bounds.TopLeft);
        Point end = ToPixelPoint(bounds.BottomRight);

        // Every edge is clamped into the image, and right and bottom are never less than left and
        // top, so width and height are never negative.
        int left = Math.Clamp((int)Math.Floor(start.X), 0, _source!.PixelWidth);
        int top = Math.Clamp((int)Math.Floor(start.Y), 0, _source.PixelHeight);
        int right = Math.Clamp((int)Math.Ceiling(end.X), left, _source.PixelWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(end.Y), top, _source.PixelHeight);
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Scales the thickness from source pixels to the display and keeps at least 1.5. For example,
    /// thickness 6 on a 1920-pixel image shown 960 wide gives 3.
    /// </summary>
    private void ConfigurePreview(Shape shape)
    {
        shape.Stroke = AnnotationBrush;
        double scale = _source is null ? 1 : ImageSurface.ActualWidth / _source.PixelWidth;
        shape.StrokeThickness = Math.Max(1.5, AnnotationThickness * scale);
    }

    /// <summary>
    /// Uses three looks: Crop gets a dashed resource brush with no fill, Frame shows the final
    /// stroke, and Redact and Blur get a light dashed outline with a translucent fill. FindResource
    /// throws if RecordingRainbowBrush cannot be found.
    /// </summary>
    private void ConfigureAreaPreview()
    {
        if (ActiveTool == EditorTool.Crop)
        {
            SelectionRectangle.Stroke = (Brush)FindResource("RecordingRainbowBrush");
            SelectionRectangle.StrokeThickness = 1.2;
            SelectionRectangle.Fill = Brushes.Transparent;
            SelectionRectangle.StrokeDashArray = new DoubleCollection { 2, 2 };
            SelectionRectangle.StrokeDashCap = PenLineCap.Round;
            return;
        }

        if (ActiveTool == EditorTool.Frame)
        {
            SelectionRectangle.Stroke = AnnotationBrush;
            double scale = _source is null
                ? 1
                : ImageSurface.ActualWidth / _source.PixelWidth;
            SelectionRectangle.StrokeThickness = Math.Max(1.5, AnnotationThickness * scale);
            SelectionRectangle.Fill = Brushes.Transparent;
            // The dash pattern has to be reset because the same rectangle is reused by every tool.
            SelectionRectangle.StrokeDashArray = null;
            return;
        }

        SelectionRectangle.Stroke = new SolidColorBrush(Color.FromRgb(238, 213, 233));
        SelectionRectangle.StrokeThickness = 2;
        SelectionRectangle.Fill = new SolidColorBrush(Color.FromArgb(36, 77, 62, 121));
        SelectionRectangle.StrokeDashArray = [4, 2];
    }

    /// <summary>
    /// Turns a drag in any direction into a positive-size rectangle placed at its top-left corner.
    /// </summary>
    private void DrawSelection(Point start, Point end)
    {
        double left = Math.Min(start.X, end.X);
        double top = Math.Min(start.Y, end.Y);
        Canvas.SetLeft(SelectionRectangle, left);
        Canvas.SetTop(SelectionRectangle, top);
        SelectionRectangle.Width = Math.Abs(end.X - start.X);
        SelectionRectangle.Height = Math.Abs(end.Y - start.Y);
    }

    /// <summary>
    /// Places the 64x30 panel 8 units below and to the right of the anchor, flips it left or up
    /// when it would overflow, then clamps it to the canvas. For example, on a 400-wide canvas an
    /// anchor at X 380 would give 388, which overflows, so left becomes 308.
    /// </summary>
    private void PositionCropActions(Point gestureEnd)
    {
        double left = gestureEnd.X + 8;
        double top = gestureEnd.Y + 8;
        if (left + 64 > SelectionCanvas.ActualWidth)
            left = gestureEnd.X - 64 - 8;
        if (top + 30 > SelectionCanvas.ActualHeight)
            top = gestureEnd.Y - 30 - 8;

        left = Math.Clamp(left, 0, Math.Max(0, SelectionCanvas.ActualWidth - 64));
        top = Math.Clamp(top, 0, Math.Max(0, SelectionCanvas.ActualHeight - 30));
        Canvas.SetLeft(CropActionPanel, left);
        Canvas.SetTop(CropActionPanel, top);
    }

    /// <summary>
    /// Places the eight handles at the corners and edge midpoints; only the active handle is fully
    /// opaque.
    /// </summary>
    private void UpdateCropHandles(Rect bounds)
    {
        PositionCropHandle(CropTopLeftHandle, bounds.TopLeft);
        PositionCropHandle(CropTopRightHandle, bounds.TopRight);
        PositionCropHandle(CropBottomLeftHandle, bounds.BottomLeft);
        PositionCropHandle(CropBottomRightHandle, bounds.BottomRight);
        PositionCropHandle(CropTopHandle, new Point(bounds.Left + bounds.Width / 2, bounds.Top));
        PositionCropHandle(CropRightHandle, new Point(bounds.Right, bounds.Top + bounds.Height / 2));
        PositionCropHandle(CropBottomHandle, new Point(bounds.Left + bounds.Width / 2, bounds.Bottom));
        PositionCropHandle(CropLeftHandle, new Point(bounds.Left, bounds.Top + bounds.Height / 2));
        CropTopLeftHandle.Opacity = _activeCropCorner == CropCorner.TopLeft ? 1 : 0.65;
        CropTopRightHandle.Opacity = _activeCropCorner == CropCorner.TopRight ? 1 : 0.65;
        CropBottomLeftHandle.Opacity = _activeCropCorner == CropCorner.BottomLeft ? 1 : 0.65;
        CropBottomRightHandle.Opacity = _activeCropCorner == CropCorner.BottomRight ? 1 : 0.65;
        CropTopHandle.Opacity = _activeCropCorner == CropCorner.Top ? 1 : 0.65;
        CropRightHandle.Opacity = _activeCropCorner == CropCorner.Right ? 1 : 0.65;
        CropBottomHandle.Opacity = _activeCropCorner == CropCorner.Bottom ? 1 : 0.65;
        CropLeftHandle.Opacity = _activeCropCorner == CropCorner.Left ? 1 : 0.65;
    }

    /// <summary>
    /// Centers the handle on the point using its own size, so both the 12-unit and 10-unit handles
    /// line up.
    /// </summary>
    private static void PositionCropHandle(Ellipse handle, Point point)
    {
        Canvas.SetLeft(handle, point.X - handle.Width / 2);
        Canvas.SetTop(handle, point.Y - handle.Height / 2);
    }

    private void HideCropHandles()
        => SetCropHandlesVisibility(Visibility.Collapsed);

    private void SetCropHandlesVisibility(Visibility visibility)
    {
        CropTopLeftHandle.Visibility = visibility;
        CropTopRightHandle.Visibility = visibility;
        CropBottomLeftHandle.Visibility = visibility;
        CropBottomRightHandle.Visibility = visibility;
        CropTopHandle.Visibility = visibility;
        CropRightHandle.Visibility = visibility;
        CropBottomHandle.Visibility = visibility;
        CropLeftHandle.Visibility = visibility;
    }

    /// <summary>
    /// Picks the rectangle corner the pointer reached relative to the anchor. A tie on either axis
    /// counts as right or bottom.
    /// </summary>
    private static CropCorner GetCorner(Point anchor, Point current)
    {
        bool left = current.X < anchor.X;
        bool top = current.Y < anchor.Y;
        return (left, top) switch
        {
            (true, true) => CropCorner.TopLeft,
            (false, true) => CropCorner.TopRight,
            (true, false) => CropCorner.BottomLeft,
            _ => CropCorner.BottomRight
        };
    }

    private static Point GetCropCornerPoint(Rect bounds, CropCorner corner)
        => corner switch
        {
            CropCorner.TopLeft => bounds.TopLeft,
            CropCorner.Top => new Point(bounds.Left + bounds.Width / 2, bounds.Top),
            CropCorner.TopRight => bounds.TopRight,
            CropCorner.Right => new Point(bounds.Right, bounds.Top + bounds.Height / 2),
            CropCorner.BottomRight => bounds.BottomRight,
            CropCorner.Bottom => new Point(bounds.Left + bounds.Width / 2, bounds.Bottom),
            CropCorner.BottomLeft => bounds.BottomLeft,
            CropCorner.Left => new Point(bounds.Left, bounds.Top + bounds.Height / 2),
            _ => bounds.BottomRight
        };

    /// <summary>
    /// Maps the pointer to a source pixel, clamped to the last row and column so the canvas edge,
    /// which maps to PixelWidth, still samples a real pixel. It then builds a fresh loupe bitmap
    /// and places the loupe.
    /// </summary>
    private void UpdateCropMagnifier(Point pointer)
    {
        if (_source is null || _sourceBgraPixels is null
            || SelectionCanvas.ActualWidth <= 0 || SelectionCanvas.ActualHeight <= 0)
        {
            return;
        }

        Point pixel = ToPixelPoint(pointer);
        int centerX = Math.Clamp((int)Math.Floor(pixel.X), 0, _source.PixelWidth - 1);
        int centerY = Math.Clamp((int)Math.Floor(pixel.Y), 0, _source.PixelHeight - 1);
        CropMagnifierImage.Source = CreateCropMagnifierBitmap(centerX, centerY);

        Size size = new(CropMagnifier.Width, CropMagnifier.Height);
        Point position = FindCropMagnifierPosition(pointer, size);
        Canvas.SetLeft(CropMagnifier, position.X);
        Canvas.SetTop(CropMagnifier, position.Y);
        CropMagnifier.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Copies a 15x15 block centered on the pixel, one 4-byte BGRA pixel at a time. Coordinates
    /// past the image edge are clamped, so edge pixels repeat; for center (0,0), the first eight
    /// rows and columns all read row and column 0.
    /// </summary>
    private BitmapSource CreateCropMagnifierBitmap(int centerX, int centerY)
    {
        byte[] pixels = new byte[CropMagnifierSourceSize * CropMagnifierSourceSize * 4];
        int radius = CropMagnifierSourceSize / 2;
        for (int row = 0; row < CropMagnifierSourceSize; row++)
        {
            int y = Math.Clamp(centerY + row - radius, 0, _source!.PixelHeight - 1);
            for (int column = 0; column < CropMagnifierSourceSize; column++)
            {
                int x = Math.Clamp(centerX + column - radius, 0, _source.PixelWidth - 1);
                int sourceOffset = ((y * _source.PixelWidth) + x) * 4;
                int targetOffset = ((row * CropMagnifierSourceSize) + column) * 4;
                // The offset is (y*PixelWidth + x)*4 because _sourceBgraPixels is packed with
                // stride PixelWidth*4.
                Buffer.BlockCopy(_sourceBgraPixels!, sourceOffset, pixels, targetOffset, 4);
            }
        }

        return BitmapSource.Create(
            CropMagnifierSourceSize,
            CropMagnifierSourceSize,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            pixels,
            CropMagnifierSourceSize * 4);
    }

    /// <summary>
    /// Tries below-right, below-left, above-right and above-left in that order, and takes the first
    /// that fits on the canvas without overlapping the crop. If none qualifies, it takes the first
    /// that merely fits. If nothing fits, FirstOrDefault yields (0,0), and the final clamp keeps
    /// the loupe inside the canvas.
    /// </summary>
    private Point FindCropMagnifierPosition(Point pointer, Size magnifierSize)
    {
        Point[] candidates =
        [
            new Point(pointer.X + CropMagnifierOffset, pointer.Y + CropMagnifierOffset),
            new Point(
                pointer.X - magnifierSize.Width - CropMagnifierOffset,
                pointer.Y + CropMagnifierOffset),
            new Point(
                pointer.X + CropMagnifierOffset,
                pointer.Y - magnifierSize.Height - CropMagnifierOffset),
            new Point(
                pointer.X - magnifierSize.Width - CropMagnifierOffset,
                pointer.Y - magnifierSize.Height - CropMagnifierOffset)
        ];

        foreach (Point candidate in candidates)
        {
            Rect rect = new(candidate, magnifierSize);
            if (rect.Left >= 0
                && rect.Top >= 0
                && rect.Right <= SelectionCanvas.ActualWidth
                && rect.Bottom <= SelectionCanvas.ActualHeight
                && (_cropBounds.IsEmpty || !rect.IntersectsWith(_cropBounds)))
            {
                return candidate;
            }
        }

        Point preferred = candidates.FirstOrDefault(candidate =>
            candidate.X >= 0
            && candidate.Y >= 0
            && candidate.X + magnifierSize.Width <= SelectionCanvas.ActualWidth
            && candidate.Y + magnifierSize.Height <= SelectionCanvas.ActualHeight);
        return new Point(
            Math.Clamp(preferred.X, 0, Math.Max(0, SelectionCanvas.ActualWidth - magnifierSize.Width)),
            Math.Clamp(preferred.Y, 0, Math.Max(0, SelectionCanvas.ActualHeight - magnifierSize.Height)));
    }

    private void ApplyCropButton_Click(object sender, RoutedEventArgs e)
    {
        // Goes through ApplyCropSelection so the button follows the same 2x2 minimum.
        ApplyCropSelection();
        e.Handled = true;
    }

    private void CancelCropButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears first, so CropCancelRequested handlers see SelectedPixelArea as null.
        ClearSelection();
        CropCancelRequested?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    /// <summary>
    /// Draws the shaft and two barbs. The head is four times the scaled thickness, at least 10, and
    /// each barb sits 0.48 head lengths from the shaft; for example, thickness 6 at scale 0.5 gives
    /// a head of 12 and a spread of 5.76. Below one unit of length the direction cannot be
    /// normalized, so the barbs collapse onto the tip.
    /// </summary>
    private void DrawArrowPreview(Point start, Point end)
    {
        ArrowPreview.Visibility = Visibility.Visible;
        ArrowHeadOne.Visibility = Visibility.Visible;
        ArrowHeadTwo.Visibility = Visibility.Visible;
        SetLine(ArrowPreview, start, end);

        Vector direction = end - start;
        if (direction.Length < 1)
        {
            SetLine(ArrowHeadOne, end, end);
            SetLine(ArrowHeadTwo, end, end);
            return;
        }

        direction.Normalize();
        // Perpendicular to the shaft, used to spread the barbs to either side.
        Vector normal = new(-direction.Y, direction.X);
        double scale = _source is null ? 1 : ImageSurface.ActualWidth / _source.PixelWidth;
        double headLength = Math.Max(10, AnnotationThickness * 4 * scale);
        Point head = end - direction * headLength;
        double headWidth = headLength * 0.48;

        SetLine(ArrowHeadOne, end, head + normal * headWidth);
        SetLine(ArrowHeadTwo, end, head - normal * headWidth);
    }

    /// <summary>
    /// Reuses ArrowPreview as the line and hides the barbs.
    /// </summary>
    private void DrawLinePreview(Point start, Point end)
    {
        ArrowPreview.Visibility = Visibility.Visible;
        ArrowHeadOne.Visibility = Visibility.Collapsed;
        ArrowHeadTwo.Visibility = Visibility.Collapsed;
        SetLine(ArrowPreview, start, end);
    }

    private static void SetLine(Line line, Point start, Point end)
    {
        line.X1 = start.X;
        line.Y1 = start.Y;
        line.X2 = end.X;
        line.Y2 = end.Y;
    }

    /// <summary>
    /// Also empties _gesturePoints, which is why MouseLeftButtonUp converts the points before
    /// calling this.
    /// </summary>
    private void ClearAnnotationPreview()
    {
        _gesturePoints.Clear();
        FreehandPreview.Visibility = Visibility.Collapsed;
        FreehandPreview.Points.Clear();
        ArrowPreview.Visibility = Visibility.Collapsed;
        ArrowHeadOne.Visibility = Visibility.Collapsed;
        ArrowHeadTwo.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the editor at a click. If the click hits existing text in Document, the image is
    /// swapped for a preview without that text, and the item's size, brush and stored position are
    /// loaded so the editor sits over it. Otherwise a new item starts with the current size and
    /// AnnotationBrush.
    /// </summary>
    private void ShowTextEditor(Point position)
    {
        // Cancelling first drops any earlier edit's preview image and id before the new hit test.
        CancelTextEditor();
        EditableText? editing = Document?.HitTestText(ToPixelPoint(position));
        _editingTextId = editing?.Id;
        _textBrush = editing?.Brush ?? AnnotationBrush;
        if (editing is not null)
        {
            PreviewImage.Source = Document!.PreviewWithoutText(editing.Id);
            TextFontSize = editing.FontSize;
            // Converts the stored source-pixel position back to canvas units, the inverse of
            // ToPixelPoint.
            position = new Point(
                editing.Position.X * ImageSurface.ActualWidth / _source!.PixelWidth,
                editing.Position.Y * ImageSurface.ActualHeight / _source.PixelHeight);
        }

        // Selects the list entry that matches the size, or none when the size is not listed.
        // Setting SelectedItem can raise TextSizeComboBox_SelectionChanged, which writes the same
        // size back.
        TextSizeComboBox.SelectedItem = TextSizeComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => double.TryParse(item.Content?.ToString(), out double font)
                && font == TextFontSize);
        TextEditorPopup.IsOpen = true;
        double scale = _source is null ? 1 : ImageSurface.ActualWidth / _source.PixelWidth;
        // The TextBox shows the font at display scale while TextFontSize stays in source pixels.
        // For example, 32 at scale 0.5 shows as 16.
        TextEditor.FontSize = Math.Max(1, TextFontSize * scale);
        TextEditor.Foreground = _textBrush;
        TextEditor.Text = editing?.Text ?? string.Empty;
        UpdateTextEditorSize();
        // These offsets put the TextBox text origin on the click point, and CommitTextEditor adds
        // the same offsets back.
        TextEditorPopup.HorizontalOffset = position.X - TextEditorContentOffsetX;
        TextEditorPopup.VerticalOffset = position.Y - TextEditorContentOffsetY;
        ConstrainTextEditorPosition();
        TextEditor.Focus();
    }

    private void TextSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Can run while the XAML is still loading, when TextEditor and ImageSurface are still
        // null; the guard skips that call.
        if (TextEditor is null || ImageSurface is null)
            return;

        if (sender is ComboBox { SelectedItem: ComboBoxItem { Content: string value } }
            && double.TryParse(value, out double fontSize))
        {
            TextFontSize = fontSize;
            double scale = _source is null
                ? 1
                : ImageSurface.ActualWidth / _source.PixelWidth;
            TextEditor.FontSize = Math.Max(1, fontSize * scale);
            UpdateTextEditorSize();
        }
    }

    private void TextEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateTextEditorSize();
    }

    private void TextEditor_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape discards the edit and Ctrl+Enter commits it. Plain Enter is left to the TextBox,
        // which accepts returns for multi-line text.
        if (e.Key == Key.Escape)
        {
            CancelTextEditor();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            CommitTextEditor();
            e.Handled = true;
        }
    }

    private void ApplyTextButton_Click(object sender, RoutedEventArgs e)
    {
        CommitTextEditor();
    }

    private void CancelTextButton_Click(object sender, RoutedEventArgs e)
    {
        CancelTextEditor();
    }

    /// <summary>
    /// Text that is only whitespace counts as a cancel. Otherwise the text origin in canvas units
    /// becomes a source-pixel position and trailing whitespace and newlines are trimmed. The full
    /// image is shown again and the popup closed before TextCreated fires with the edit id and
    /// brush.
    /// </summary>
    private void CommitTextEditor()
    {
        if (_source is null || string.IsNullOrWhiteSpace(TextEditor.Text))
        {
            CancelTextEditor();
            return;
        }

        Point editorContentPosition = new(
            TextEditorPopup.HorizontalOffset + TextEditorContentOffsetX,
            TextEditorPopup.VerticalOffset + TextEditorContentOffsetY);
        Point position = ToPixelPoint(editorContentPosition);
        string text = TextEditor.Text.TrimEnd();
        PreviewImage.Source = _source;
        TextEditorPopup.IsOpen = false;
        TextEditor.Text = string.Empty;
        TextCreated?.Invoke(this, new TextCreatedEventArgs(
            text,
            position,
            AnnotationColor,
            TextFontSize)
        {
            EditId = _editingTextId,
            Brush = _textBrush
        });
        _editingTextId = null;
    }

    /// <summary>
    /// Restores the full image, which ShowTextEditor may have replaced with a preview missing the
    /// edited text, and ends any handle drag.
    /// </summary>
    private void CancelTextEditor()
    {
        PreviewImage.Source = _source;
        _editingTextId = null;
        TextEditorPopup.IsOpen = false;
        TextEditor.Text = string.Empty;
        _isMovingText = false;
        TextDragHandle.ReleaseMouseCapture();
    }

    private void TextDragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isMovingText = true;
        _textDragOffset = e.GetPosition(TextEditorHost);
        TextDragHandle.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// The pointer is read in canvas space because the popup is placed relative to SelectionCanvas.
    /// Subtracting the grab offset keeps the grabbed spot under the pointer.
    /// </summary>
    private void TextDragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isMovingText) return;

        Point pointer = e.GetPosition(SelectionCanvas);
        TextEditorPopup.HorizontalOffset = pointer.X - _textDragOffset.X;
        TextEditorPopup.VerticalOffset = pointer.Y - _textDragOffset.Y;
        ConstrainTextEditorPosition();
    }

    private void TextDragHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isMovingText = false;
        TextDragHandle.ReleaseMouseCapture();
        TextEditor.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Converts canvas units to source pixels by proportion, dividing by at least 1 so there is no
    /// division by zero before layout. For example, X 300 on a 1200-wide canvas of a 1920-wide
    /// image gives 480. Without an image, points pass through unchanged.
    /// </summary>
    private Point ToPixelPoint(Point point)
    {
        if (_source is null) return point;
        return new Point(
            point.X / Math.Max(1, SelectionCanvas.ActualWidth) * _source.PixelWidth,
            point.Y / Math.Max(1, SelectionCanvas.ActualHeight) * _source.PixelHeight);
    }

    /// <summary>
    /// Sizes the popup to the text plus chrome: width between 126 and the maximum, height at least
    /// 58.
    /// </summary>
    private void UpdateTextEditorSize()
    {
        if (TextEditorHost is null || TextEditor is null) return;
        var content = MeasureTextEditorContent();
        TextEditorHost.Width = Math.Clamp(
            content.Width + TextEditorChromeWidth,
            TextEditorMinimumWidth,
            GetTextEditorMaximumWidth());
        TextEditorHost.Height = Math.Max(58, content.Height + TextEditorChromeHeight);
        ConstrainTextEditorPosition(content);
    }

    /// <summary>
    /// Measures with the TextBox's current font and the control's DPI. An empty box measures a
    /// placeholder word so the editor keeps a usable size, and trailing whitespace is counted so
    /// typed spaces widen the box.
    /// </summary>
    private Size MeasureTextEditorContent()
    {
        var probe = new FormattedText(
            string.IsNullOrEmpty(TextEditor.Text) ? "Текст" : TextEditor.Text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(TextEditor.FontFamily, TextEditor.FontStyle, TextEditor.FontWeight,
                TextEditor.FontStretch),
            TextEditor.FontSize,
            Brushes.White,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return new Size(probe.WidthIncludingTrailingWhitespace, probe.Height);
    }

    /// <summary>
    /// At least 420, otherwise the scroller width less 24.
    /// </summary>
    private double GetTextEditorMaximumWidth()
        => Math.Max(420, (Scroller?.ActualWidth ?? 0) - 24);

    /// <summary>
    /// Keeps the text origin inside the canvas. The popup offset may go negative by the content
    /// offsets, so only the chrome extends past the edge, and the right and bottom limits leave
    /// room for the measured text unless it is larger than the canvas. Taking Max on the upper
    /// bound stops Math.Clamp from throwing when the limits cross.
    /// </summary>
    private void ConstrainTextEditorPosition(Size? measuredContent = null)
    {
        if (!TextEditorPopup.IsOpen
            || SelectionCanvas.ActualWidth <= 0
            || SelectionCanvas.ActualHeight <= 0)
        {
            return;
        }

        Size content = measuredContent ?? MeasureTextEditorContent();
        double leftLimit = -TextEditorContentOffsetX;
        double rightLimit = SelectionCanvas.ActualWidth
            - TextEditorContentOffsetX
            - Math.Min(content.Width, SelectionCanvas.ActualWidth);
        double topLimit = -TextEditorContentOffsetY;
        double bottomLimit = SelectionCanvas.ActualHeight
            - TextEditorContentOffsetY
            - Math.Min(content.Height, SelectionCanvas.ActualHeight);
        TextEditorPopup.HorizontalOffset = Math.Clamp(
            TextEditorPopup.HorizontalOffset,
            leftLimit,
            Math.Max(leftLimit, rightLimit));
        TextEditorPopup.VerticalOffset = Math.Clamp(
            TextEditorPopup.VerticalOffset,
            topLimit,
            Math.Max(topLimit, bottomLimit));
    }

    /// <summary>
    /// Limits points to the canvas, because captured mouse events can report positions outside it.
    /// </summary>
    private Point Clamp(Point point) =>
        new(Math.Clamp(point.X, 0, SelectionCanvas.ActualWidth),
            Math.Clamp(point.Y, 0, SelectionCanvas.ActualHeight));

    /// <summary>
    /// Eight handles: four corners and four edge midpoints. The member names must match the
    /// handles' Tag strings for Enum.TryParse.
    /// </summary>
    private enum CropCorner
    {
        TopLeft,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left
    }

    /// <summary>
    /// New is set when drawing starts, but only Move and Resize are tested, so a new drawing goes
    /// through the generic rectangle branch.
    /// </summary>
    private enum CropInteraction
    {
        None,
        New,
        Resize,
        Move
    }
}
