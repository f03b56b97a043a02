/*
 * Event data that pairs the editor tool used with either the points of a drawn annotation or an
 * integer pixel rectangle for a selected area, and the text the viewport's text editor produced.
 */
using System.Windows;

namespace ScreenRecorder.Editing;

public sealed class AnnotationCreatedEventArgs : EventArgs
{
    /// <summary>
    /// The list is stored as passed, so later changes to it show through Points.
    /// </summary>
    public AnnotationCreatedEventArgs(EditorTool tool, IReadOnlyList<Point> points) { Tool = tool; Points = points; }
    public EditorTool Tool { get; }
    public IReadOnlyList<Point> Points { get; }
}

public sealed class AreaCreatedEventArgs : EventArgs
{
    public AreaCreatedEventArgs(EditorTool tool, Int32Rect area) { Tool = tool; Area = area; }
    public EditorTool Tool { get; }
    public Int32Rect Area { get; }
}

public sealed class TextCreatedEventArgs : EventArgs
{
    public TextCreatedEventArgs(string text, Point position, System.Windows.Media.Color color, double fontSize)
    {
        Text = text; Position = position; Color = color; FontSize = fontSize;
    }
    public string Text { get; }
    public Point Position { get; }
    public System.Windows.Media.Color Color { get; }
    public double FontSize { get; }
    /// <summary>
    /// Set when the text re-edits an existing item, which then is replaced rather than added.
    /// </summary>
    public Guid? EditId { get; init; }
    public System.Windows.Media.Brush? Brush { get; init; }
}
