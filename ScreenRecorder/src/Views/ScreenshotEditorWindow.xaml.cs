/*
 * Hosts an image viewport over a ScreenshotEditorDocument and turns the viewport's crop, stroke,
 * area and text events into document edits. After each edit the viewport gets the document's
 * CurrentImage again and the undo and redo buttons are refreshed. A floating tool panel, with
 * hover-opened expansions for tools, thickness and colours, is placed beside the image or
 * selection on every size or selection change until the user drags it. Saving either overwrites
 * the file and copies it to the clipboard, or writes a copy to a chosen folder. Closing with
 * unsaved edits asks through a dialog unless a successful save has already allowed it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ScreenRecorder.Controls;
using ScreenRecorder.Editing;
using ScreenRecorder.Platform;
using ScreenRecorder.Settings;

namespace ScreenRecorder.Views;

public partial class ScreenshotEditorWindow : Window
{
    /// <summary>
    /// Owns the current image, the edit history and the file path; every edit goes through it, and
    /// the viewport only shows its CurrentImage.
    /// </summary>
    private readonly ScreenshotEditorDocument _document;
    /// <summary>
    /// When null, the last save folder is neither read nor remembered.
    /// </summary>
    private readonly SettingsStore? _settingsStore;
    /// <summary>
    /// One-shot delay before hiding the expansions, so the pointer can travel from a selector host
    /// to its expansion without the expansion closing under it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _expansionCollapseTimer;
    /// <summary>
    /// Set by a successful save or by the user confirming the unsaved-changes dialog; lets Closing
    /// pass without asking.
    /// </summary>
    private bool _allowClose;
    private bool _isPanelDragging;
    /// <summary>
    /// Once true, UpdateEditorOverlayPositions stops placing the panel next to the image or
    /// selection and only clamps its current position.
    /// </summary>
    private bool _isPanelManuallyPositioned;
    /// <summary>
    /// Pointer and panel positions at mouse-down, both in EditorRoot coordinates; each move offsets
    /// from them rather than from the previous move.
    /// </summary>
    private Point _panelDragPointerStart;
    private Point _panelDragPositionStart;

    /// <summary>
    /// Last non-crop tool; the summary button shows its icon and returns to it after cropping.
    /// </summary>
    private EditorTool _selectedAnnotationTool = EditorTool.Arrow;

    public ScreenshotEditorWindow(string filePath, SettingsStore? settingsStore = null)
    {
        _settingsStore = settingsStore;
        // The timer exists before InitializeComponent, so any handler that reaches HideExpansions
        // while the markup loads finds it set.
        _expansionCollapseTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(140)
        };
        _expansionCollapseTimer.Tick += ExpansionCollapseTimer_Tick;
        InitializeComponent();
        // Created after InitializeComponent because Viewport is a named element that exists only
        // from then on.
        _document = new ScreenshotEditorDocument(filePath);
        Viewport.Document = _document;
        FileNameText.Text = Path.GetFileName(filePath);
        Viewport.SelectionChanged += Viewport_SelectionChanged;
        Viewport.AnnotationCreated += Viewport_AnnotationCreated;
        Viewport.AreaCreated += Viewport_AreaCreated;
        Viewport.TextCreated += Viewport_TextCreated;
        Viewport.CropApplyRequested += Viewport_CropApplyRequested;
        Viewport.CropCancelRequested += Viewport_CropCancelRequested;
        // Same colour as the first swatch and the ellipse fill in the markup; no swatch starts
        // checked, so this sets the initial colour.
        Viewport.AnnotationColor = Color.FromRgb(0xC9, 0x9D, 0x66);
        // Read from the slider directly, because its ValueChanged handler returns early while
        // Viewport or ThicknessText is still null.
        Viewport.AnnotationThickness = ThicknessSlider.Value;
        Viewport.TextFontSize = 32;
        // Sets the viewport tool, button states, summary icon and status text together; Arrow
        // matches the initial _selectedAnnotationTool.
        SelectTool(EditorTool.Arrow);
        Loaded += (_, _) =>
        {
            // Deferred to Loaded, and the overlay update is queued behind it, so layout has run
            // and ActualWidth and ActualHeight hold real sizes.
            Viewport.SetImage(_document.CurrentImage);
            Dispatcher.BeginInvoke(UpdateEditorOverlayPositions);
        };
        Closing += ScreenshotEditorWindow_Closing;
        // Stops a pending collapse tick from running against a closed window.
        Closed += (_, _) => _expansionCollapseTimer.Stop();
        UpdateHistoryButtons();
    }

    /// <summary>
    /// True only after one of the save paths succeeded; the caller can read it once the window has
    /// closed.
    /// </summary>
    public bool WasSaved { get; private set; }

    /// <summary>
    /// Runs for every selection change whatever the tool, because the auto-placed panel follows the
    /// selection; the status text changes only in crop mode.
    /// </summary>
    private void Viewport_SelectionChanged(object? sender, EventArgs e)
    {
        UpdateEditorOverlayPositions();
        var area = Viewport.SelectedPixelArea;
        if (Viewport.ActiveTool != EditorTool.Crop) return;
        StatusText.Text = area is null
            ? "Проведите мышью по изображению, чтобы выбрать область"
            : $"Выбрано: {area.Value.Width} × {area.Value.Height} px";
    }

    private void Viewport_CropApplyRequested(object? sender, EventArgs e)
    {
        ApplyPendingCrop();
    }

    private void Viewport_CropCancelRequested(object? sender, EventArgs e)
    {
        StatusText.Text = "Выделение обрезки отменено";
    }

    /// <summary>
    /// Returns false and changes nothing when there is no selection or either side is under 2 px,
    /// so a 1 × 300 drag is ignored; otherwise crops the document, shows the new image and
    /// refreshes history.
    /// </summary>
    private bool ApplyPendingCrop()
    {
        var area = Viewport.SelectedPixelArea;
        if (area is null || area.Value.Width < 2 || area.Value.Height < 2)
            return false;

        _document.Crop(area.Value);
        Viewport.SetImage(_document.CurrentImage);
        UpdateHistoryButtons();
        StatusText.Text = $"Изображение обрезано до {_document.CurrentImage.PixelWidth} × {_document.CurrentImage.PixelHeight} px";
        return true;
    }

    private void CropToolButton_Click(object sender, RoutedEventArgs e)
    {
        SelectTool(EditorTool.Crop);
    }

    /// <summary>
    /// Marks exactly one tool button active. Choosing Crop leaves _selectedAnnotationTool, its icon
    /// and its tooltip as they were, so the summary button keeps showing the last drawing tool but
    /// turns inactive.
    /// </summary>
    private void SelectTool(EditorTool tool)
    {
        Viewport.SetTool(tool);
        SetToolButtonState(CropToolButton, tool == EditorTool.Crop);
        SetToolButtonState(ArrowToolButton, tool == EditorTool.Arrow);
        SetToolButtonState(LineToolButton, tool == EditorTool.Line);
        SetToolButtonState(FreehandToolButton, tool == EditorTool.Freehand);
        SetToolButtonState(TextToolButton, tool == EditorTool.Text);
        SetToolButtonState(BlurToolButton, tool == EditorTool.Blur);
        SetToolButtonState(RedactToolButton, tool == EditorTool.Redact);
        SetToolButtonState(FrameToolButton, tool == EditorTool.Frame);

        if (tool != EditorTool.Crop)
        {
            _selectedAnnotationTool = tool;
            // The default arm covers Frame; the icon keys match those the tool buttons use in the
            // markup.
            SelectedToolButton.IconData = (Geometry)FindResource(tool switch
            {
                EditorTool.Arrow => "EditorV2ArrowIconGeometry",
                EditorTool.Line => "EditorV2LineIconGeometry",
                EditorTool.Freehand => "EditorV2BrushIconGeometry",
                EditorTool.Text => "EditorV2TextIconGeometry",
                EditorTool.Blur => "EditorV2BlurIconGeometry",
                EditorTool.Redact => "EditorV2MaskIconGeometry",
                _ => "EditorV2FrameIconGeometry"
            });
            SelectedToolButton.ToolTip = tool switch
            {
                EditorTool.Arrow => "Стрелка · A",
                EditorTool.Line => "Линия · L",
                EditorTool.Freehand => "Кисть · B",
                EditorTool.Text => "Текст · T",
                EditorTool.Blur => "Размытие · W",
                EditorTool.Redact => "Маска · M",
                _ => "Рамка · F"
            };
        }

        SelectedToolButton.IsActive = tool != EditorTool.Crop;
        // Picking a tool from the tools expansion also closes it.
        HideExpansions();
        StatusText.Text = tool switch
        {
            EditorTool.Crop => "Проведите мышью по изображению, чтобы выбрать область",
            EditorTool.Arrow => "Проведите от начала стрелки к её острию",
            EditorTool.Line => "Проведите от начала линии к её концу",
            EditorTool.Freehand => "Рисуйте по изображению, удерживая левую кнопку мыши",
            EditorTool.Text => "Щёлкните по изображению и введите текст; галочка — применить, Enter — новая строка",
            EditorTool.Blur => "Выделите область, которую нужно размыть",
            EditorTool.Redact => "Выделите область для полного непрозрачного скрытия",
            _ => "Выделите область рамки"
        };
    }

    /// <summary>
    /// Arrow and line keep only the first and last drag points and drop the ones between; freehand
    /// uses all of them. Too few points, or any other tool, returns before the redraw, so the
    /// image, history and status stay unchanged.
    /// </summary>
    private void Viewport_AnnotationCreated(object? sender, AnnotationCreatedEventArgs e)
    {
        if (e.Tool == EditorTool.Arrow && e.Points.Count >= 2)
            _document.DrawArrow(e.Points[0], e.Points[^1], Viewport.AnnotationBrush, Viewport.AnnotationThickness);
        else if (e.Tool == EditorTool.Line && e.Points.Count >= 2)
            _document.DrawLine(e.Points[0], e.Points[^1], Viewport.AnnotationBrush, Viewport.AnnotationThickness);
        else if (e.Tool == EditorTool.Freehand && e.Points.Count > 0)
            _document.DrawFreehand(e.Points, Viewport.AnnotationBrush, Viewport.AnnotationThickness);
        else
            return;

        Viewport.SetImage(_document.CurrentImage);
        UpdateHistoryButtons();
        // The default arm is reached only for Freehand, since the other tools returned earlier.
        StatusText.Text = e.Tool switch
        {
            EditorTool.Arrow => "Стрелка добавлена",
            EditorTool.Line => "Линия добавлена",
            _ => "Штрих кисти добавлен"
        };
    }

    /// <summary>
    /// Areas under 2 px on either side are ignored, as in cropping. Blur uses neither colour nor
    /// thickness; the mask fills with the current brush, so the rainbow swatch gives a rainbow
    /// mask.
    /// </summary>
    private void Viewport_AreaCreated(object? sender, AreaCreatedEventArgs e)
    {
        if (e.Area.Width < 2 || e.Area.Height < 2) return;
        if (e.Tool == EditorTool.Blur)
        {
            _document.BlurArea(e.Area);
            StatusText.Text = "Область размыта";
        }
        else if (e.Tool == EditorTool.Redact)
        {
            _document.FillArea(e.Area, Viewport.AnnotationBrush);
            StatusText.Text = "Область закрыта непрозрачной маской";
        }
        else if (e.Tool == EditorTool.Frame)
        {
            _document.DrawFrame(e.Area, Viewport.AnnotationBrush, Viewport.AnnotationThickness);
            StatusText.Text = "Рамка добавлена";
        }
        else
            return;

        Viewport.SetImage(_document.CurrentImage);
        UpdateHistoryButtons();
    }

    private void Viewport_TextCreated(object? sender, TextCreatedEventArgs e)
    {
        // An EditId means the viewport was re-editing earlier text, which UpdateText replaces;
        // otherwise new text is drawn. A null event brush falls back to the current annotation
        // brush.
        if (e.EditId is { } editId)
            _document.UpdateText(editId, e.Text, e.Position, e.Brush ?? Viewport.AnnotationBrush, e.FontSize);
        else
            _document.DrawText(e.Text, e.Position, e.Brush ?? Viewport.AnnotationBrush, e.FontSize);
        Viewport.SetImage(_document.CurrentImage);
        UpdateHistoryButtons();
        // Same message for new and re-edited text.
        StatusText.Text = "Текст добавлен";
    }

    private void ColorSwatch_Checked(object sender, RoutedEventArgs e)
    {
        // Returns while Viewport is still null, and for senders without a string Tag.
        if (Viewport is null || sender is not RadioButton { Tag: string colorText }) return;
        if (colorText == "Rainbow")
        {
            // The rainbow swatch sets a resource brush on AnnotationBrush directly instead of
            // going through AnnotationColor.
            var rainbowBrush = (Brush)FindResource("RecordingRainbowBrush");
            Viewport.AnnotationBrush = rainbowBrush;
            SelectedColorEllipse.Fill = rainbowBrush;
            HideExpansions();
            return;
        }

        // Hex tags such as "#E53935" become a Color; a converted value that is not a Color changes
        // nothing.
        if (ColorConverter.ConvertFromString(colorText) is Color color)
        {
            Viewport.AnnotationColor = color;
            SelectedColorEllipse.Fill = new SolidColorBrush(color);
            HideExpansions();
        }
    }

    private void ThicknessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (Viewport is null || ThicknessText is null) return;
        Viewport.AnnotationThickness = e.NewValue;
        // The slider snaps to whole numbers from 1 to 20, so "0" formatting shows, for example,
        // "7px".
        ThicknessText.Text = $"{e.NewValue:0}px";
    }

    private static void SetToolButtonState(OptionIconButton button, bool isActive)
    {
        button.IsActive = isActive;
    }

    /// <summary>
    /// Keeps at most one expansion open. It is made Hidden rather than Collapsed while measured
    /// with unlimited space, so DesiredSize is known before it is placed and shown.
    /// </summary>
    private void ShowExpansion(FrameworkElement element, FrameworkElement anchor)
    {
        _expansionCollapseTimer.Stop();
        HideExpansions();
        element.Visibility = Visibility.Hidden;
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        double panelLeft = Canvas.GetLeft(ToolPanel);
        double expansionWidth = element.DesiredSize.Width;
        double rightPosition = panelLeft + ToolPanel.Width;
        // Right of the panel if it fits inside EditorRoot, otherwise its own width to the left.
        // Example: panel at 1000 and 56 wide, expansion 160, root 1200: 1056 + 160 = 1216 > 1200,
        // so it goes to 1000 − 160 = 840.
        double position = rightPosition + expansionWidth <= EditorRoot.ActualWidth ? rightPosition : panelLeft - expansionWidth;
        Canvas.SetLeft(element, Math.Clamp(position, 0, Math.Max(0, EditorRoot.ActualWidth - expansionWidth)));

        // Vertically it lines up with the top of the hovered selector, clamped so its bottom stays
        // inside EditorRoot.
        var anchorPosition = anchor.TranslatePoint(new Point(0, 0), EditorRoot);
        Canvas.SetTop(element, Math.Clamp(anchorPosition.Y, 0,
            Math.Max(0, EditorRoot.ActualHeight - element.DesiredSize.Height)));
        element.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to the 16 px handle after
    /// the pointer leaves it; marking the event handled stops it from going further.
    /// </summary>
    private void PanelDragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        HideExpansions();
        _isPanelDragging = true;
        _panelDragPointerStart = e.GetPosition(EditorRoot);
        _panelDragPositionStart = new Point(
            Canvas.GetLeft(ToolPanel),
            Canvas.GetTop(ToolPanel));
        PanelDragHandle.CaptureMouse();
        e.Handled = true;
    }

    private void PanelDragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanelDragging || e.LeftButton != MouseButtonState.Pressed)
            return;

        var pointerPosition = e.GetPosition(EditorRoot);
        // New position = start position + pointer delta. Example: panel at (100, 50), pointer
        // moved from (110, 55) to (300, 60) gives (290, 55).
        double left = _panelDragPositionStart.X + pointerPosition.X - _panelDragPointerStart.X;
        double top = _panelDragPositionStart.Y + pointerPosition.Y - _panelDragPointerStart.Y;
        // Keeps an 8 px margin; Math.Max stops the upper bound from falling below 8, which would
        // make Math.Clamp throw when the root is smaller than the panel.
        Canvas.SetLeft(ToolPanel, Math.Clamp(left, 8,
            Math.Max(8, EditorRoot.ActualWidth - ToolPanel.ActualWidth - 8)));
        Canvas.SetTop(ToolPanel, Math.Clamp(top, 8,
            Math.Max(8, EditorRoot.ActualHeight - ToolPanel.ActualHeight - 8)));
        e.Handled = true;
    }

    private void PanelDragHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanelDragging)
            return;

        _isPanelDragging = false;
        // From here on, automatic placement no longer moves the panel.
        _isPanelManuallyPositioned = true;
        PanelDragHandle.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void HideExpansions()
    {
        // Also cancels a pending collapse, so an old tick cannot fire later.
        _expansionCollapseTimer.Stop();
        ToolChoices.Visibility = Visibility.Collapsed;
        ThicknessChoices.Visibility = Visibility.Collapsed;
        ColorChoices.Visibility = Visibility.Collapsed;
    }

    private void Tools_MouseEnter(object sender, MouseEventArgs e)
    {
        ShowExpansion(ToolChoices, ToolSelectorHost);
    }

    private void Thickness_MouseEnter(object sender, MouseEventArgs e)
    {
        ShowExpansion(ThicknessChoices, ThicknessSelectorHost);
    }

    private void Colors_MouseEnter(object sender, MouseEventArgs e)
    {
        ShowExpansion(ColorChoices, ColorSelectorHost);
    }

    /// <summary>
    /// Hovering the close and save buttons closes any open expansion at once instead of waiting for
    /// the timer.
    /// </summary>
    private void CloseExpansions_MouseEnter(object sender, MouseEventArgs e)
    {
        HideExpansions();
    }

    /// <summary>
    /// Leaving a host only schedules the collapse; moving into its expansion within 140 ms cancels
    /// it.
    /// </summary>
    private void SelectorHost_MouseLeave(object sender, MouseEventArgs e)
    {
        ScheduleExpansionCollapse();
    }

    private void Expansion_MouseEnter(object sender, MouseEventArgs e)
    {
        _expansionCollapseTimer.Stop();
    }

    private void Expansion_MouseLeave(object sender, MouseEventArgs e)
    {
        ScheduleExpansionCollapse();
    }

    /// <summary>
    /// Stop then Start restarts the full interval on every new leave.
    /// </summary>
    private void ScheduleExpansionCollapse()
    {
        _expansionCollapseTimer.Stop();
        _expansionCollapseTimer.Start();
    }

    /// <summary>
    /// Hides only if the pointer is over none of the three hosts and none of their expansions, so a
    /// leave followed by re-entry keeps them open.
    /// </summary>
    private void ExpansionCollapseTimer_Tick(object? sender, EventArgs e)
    {
        _expansionCollapseTimer.Stop();
        if (!ToolSelectorHost.IsMouseOver && !ToolChoices.IsMouseOver
            && !ThicknessSelectorHost.IsMouseOver && !ThicknessChoices.IsMouseOver
            && !ColorSelectorHost.IsMouseOver && !ColorChoices.IsMouseOver)
        {
            HideExpansions();
        }
    }

    private void SelectedToolButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns from crop to the last drawing tool.
        SelectTool(_selectedAnnotationTool);
    }

    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must spell an EditorTool member, as the markup's "Arrow" … "Frame" do; a Tag
        // that does not parse is ignored.
        if (sender is FrameworkElement { Tag: string tool } &&
            Enum.TryParse(tool, out EditorTool editorTool))
        {
            SelectTool(editorTool);
        }
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        UndoLastChange();
    }

    private void RedoButton_Click(object sender, RoutedEventArgs e)
    {
        RedoLastChange();
    }

    private void UndoLastChange()
    {
        // Undo returns false when there is nothing to undo, and then nothing is refreshed.
        if (!_document.Undo()) return;
        Viewport.SetImage(_document.CurrentImage);
        UpdateHistoryButtons();
        StatusText.Text = "Последнее изменение отменено";
    }

    private void RedoLastChange()
    {
        if (!_document.Redo()) return;
        Viewport.SetImage(_document.CurrentImage);
        UpdateHistoryButtons();
        StatusText.Text = "Отменённое изменение повторено";
    }

    /// <summary>
    /// Called after every change to the document, so the buttons follow CanUndo and CanRedo.
    /// </summary>
    private void UpdateHistoryButtons()
    {
        UndoButton.IsEnabled = _document.CanUndo;
        RedoButton.IsEnabled = _document.CanRedo;
    }

    /// <summary>
    /// PreviewKeyDown reaches the window before the focused element, so shortcuts work wherever
    /// focus is.
    /// </summary>
    private void ScreenshotEditorWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While text is being typed, keys are left alone, so letters do not switch tools and
        // Escape does not close the window.
        if (Viewport.IsTextEditorOpen || e.OriginalSource is TextBox)
            return;
        if (e.Key == Key.Escape)
        {
            // Close goes through the Closing handler, which may still ask about unsaved edits.
            Close();
            e.Handled = true;
            return;
        }

        var modifiers = Keyboard.Modifiers;
        // Enter applies the crop only in crop mode with no modifiers; in other modes it passes
        // through.
        if (e.Key == Key.Enter && modifiers == ModifierKeys.None && Viewport.ActiveTool == EditorTool.Crop)
        {
            Viewport.ApplyCropSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Z && modifiers.HasFlag(ModifierKeys.Control))
        {
            if (modifiers.HasFlag(ModifierKeys.Shift))
                RedoLastChange();
            else
                UndoLastChange();
            e.Handled = true;
        }
        else if (e.Key == Key.A && modifiers == ModifierKeys.None)
        {
            SelectTool(EditorTool.Arrow);
            e.Handled = true;
        }
        else if (e.Key == Key.B && modifiers == ModifierKeys.None)
        {
            SelectTool(EditorTool.Freehand);
            e.Handled = true;
        }
        else if (e.Key == Key.L && modifiers == ModifierKeys.None)
        {
            SelectTool(EditorTool.Line);
            e.Handled = true;
        }
        else if (e.Key == Key.C && modifiers == ModifierKeys.None)
        {
            SelectTool(EditorTool.Crop);
            e.Handled = true;
        }
        else if (e.Key == Key.T && modifiers == ModifierKeys.None)
        {
            SelectTool(EditorTool.Text);
            e.Handled = true;
        }
        else if (e.Key == Key.W && modifiers == ModifierKeys.None)
        {
            SelectTool(EditorTool.Blur);
            e.Handled = true;
        }
        else if (e.Key == Key.M && modifiers == ModifierKeys.None)
        {
            SelectTool(EditorTool.Redact);
            e.Handled = true;
        }
        else if (e.Key == Key.F && modifiers == ModifierKeys.None)
        {
            SelectTool(EditorTool.Frame);
            e.Handled = true;
        }
    }

    private void EditorRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Queued through the dispatcher so positions are read after layout has applied the new
        // size.
        Dispatcher.BeginInvoke(UpdateEditorOverlayPositions);
    }

    private void Viewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(UpdateEditorOverlayPositions);
    }

    /// <summary>
    /// Puts the file name 8 px above the image, the status text 8 px below it, and the tool panel
    /// beside it; returns without moving anything while the image bounds are empty.
    /// </summary>
    private void UpdateEditorOverlayPositions()
    {
        var imageBounds = Viewport.GetImageBoundsRelativeTo(EditorRoot);
        if (imageBounds.IsEmpty) return;

        Canvas.SetLeft(HeaderOverlay, imageBounds.Left);
        Canvas.SetTop(HeaderOverlay, imageBounds.Top - HeaderOverlay.ActualHeight - 8);

        Canvas.SetLeft(StatusText, imageBounds.Left);
        Canvas.SetTop(StatusText, imageBounds.Bottom + 8);

        // Measuring gives a usable height even before the panel has rendered and ActualHeight is
        // still 0.
        ToolPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var panelHeight = Math.Max(ToolPanel.ActualHeight, ToolPanel.DesiredSize.Height);
        double left = Canvas.GetLeft(ToolPanel);
        double top = Canvas.GetTop(ToolPanel);
        if (!_isPanelManuallyPositioned)
        {
            // The panel follows a selection of at least 2 × 2 px, otherwise the whole image.
            var annotationBounds = Viewport.SelectedPixelArea is { Width: >= 2, Height: >= 2 } selection
                ? Viewport.GetPixelAreaBoundsRelativeTo(selection, EditorRoot)
                : imageBounds;
            // Right of the anchor with a 10 px gap if it fits, else left of it; if that is under
            // 10, it goes to the root's right edge. Example: root 1200, anchor 40–1150, panel 56:
            // 1216 > 1200, left = 40 − 66 = −26 < 10, so 1200 − 56 − 10 = 1134.
            left = annotationBounds.Right + 10 + ToolPanel.Width <= EditorRoot.ActualWidth
                ? annotationBounds.Right + 10
                : annotationBounds.Left - 10 - ToolPanel.Width;
            if (left < 10)
                left = EditorRoot.ActualWidth - ToolPanel.Width - 10;
            // Panel bottom lines up with the anchor's bottom.
            top = annotationBounds.Bottom - panelHeight;
        }

        // Keeps a 10 px margin; Math.Max stops the upper bound from falling below the lower one.
        Canvas.SetLeft(ToolPanel, Math.Clamp(left, 10,
            Math.Max(10, EditorRoot.ActualWidth - ToolPanel.Width - 10)));
        Canvas.SetTop(ToolPanel, Math.Clamp(top, 10,
            Math.Max(10, EditorRoot.ActualHeight - panelHeight - 10)));
        // Open expansions would no longer sit next to the moved panel, so they are closed.
        HideExpansions();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveAndCloseAsync(applyPendingCrop: true);
    }

    private void SaveToFolder_Click(object sender, RoutedEventArgs e)
    {
        HideExpansions();
        // The remembered folder is used only while it still exists; otherwise the dialog starts in
        // the screenshot's own folder.
        var lastFolder = _settingsStore?.Current.LastScreenshotSaveFolder;
        var initialFolder = !string.IsNullOrWhiteSpace(lastFolder) && Directory.Exists(lastFolder)
            ? lastFolder
            : Path.GetDirectoryName(_document.FilePath)!;
        var dialog = new ScreenshotSaveWindow(
            Path.Combine(initialFolder, Path.GetFileNameWithoutExtension(_document.FilePath) + "-edited.png"),
            RememberSaveFolder,
            saveToClipboard: false)
        {
            Owner = this,
            Topmost = true
        };
        if (dialog.ShowDialog() == true && dialog.SelectedPath is { } path)
            SaveCopyAndClose(path);
    }

    private void RememberSaveFolder(string folder)
    {
        // Skips the settings write when there is no store or the folder has not changed.
        if (_settingsStore is null || _settingsStore.Current.LastScreenshotSaveFolder == folder)
            return;

        _settingsStore.Current.LastScreenshotSaveFolder = folder;
        try
        {
            _settingsStore.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only warns; the new folder stays in memory for this session even though it was not
            // stored.
            MessageBox.Show(this, "Папка выбрана, но запомнить её после перезапуска не удалось.",
                "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveCopyAndClose(string path)
    {
        // Pending text and, in crop mode, the current selection go into the image before it is
        // written, so the copy matches what is on screen.
        Viewport.CommitPendingText();
        if (Viewport.ActiveTool == EditorTool.Crop)
            ApplyPendingCrop();
        try
        {
            // The copy is written through a second document built from the chosen path and the
            // current image, with replaceOriginal false.
            new ScreenshotEditorDocument(path, _document.CurrentImage).Save(replaceOriginal: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(this, "Не удалось сохранить скриншот. Выберите другую папку или имя.\n\n" + ex.Message,
                "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
            // On failure the window stays open, so the user can pick another place.
            return;
        }
        WasSaved = true;
        _allowClose = true;
        Close();
    }

    private async Task SaveAndCloseAsync(bool applyPendingCrop)
    {
        // Same order as SaveCopyAndClose: commit text, apply a pending crop, then write.
        Viewport.CommitPendingText();
        if (applyPendingCrop && Viewport.ActiveTool == EditorTool.Crop)
            ApplyPendingCrop();
        try
        {
            _document.Save(replaceOriginal: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show(this, "Не удалось сохранить скриншот.\n\n" + ex.Message,
                "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Error);
            // A failed write keeps the window open and skips the clipboard.
            return;
        }
        try
        {
            // The clipboard copy reads the just-saved file, so it must run after Save.
            await ScreenshotClipboardService.CopyAsync(_document.FilePath);
        }
        catch (Exception ex)
        {
            // A clipboard failure only warns; the file is already saved, so the window still
            // closes.
            MessageBox.Show(this, $"Скриншот сохранён, но его не удалось скопировать в буфер.\n\n{ex.Message}",
                "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        WasSaved = true;
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Goes through the Closing handler like Escape does.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void ScreenshotEditorWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closes without asking after a save, after an earlier confirmation, or when the document
        // has no unsaved edits.
        if (_allowClose || !_document.IsDirty)
            return;

        var result = new UnsavedChangesDialog
        {
            Owner = this
        }.ShowDialog();

        // Anything but an explicit true, including closing the dialog, cancels the close and keeps
        // the edits.
        if (result != true)
        {
            e.Cancel = true;
            return;
        }

        // Records the confirmation so later Closing events pass without the dialog.
        _allowClose = true;
    }
}
