/*
 * Event data that pairs the editor tool used with either the points of a drawn annotation or an
 * integer pixel rectangle for a selected area.
 */
using System.Windows;
using WpfCanvas = System.Windows.Controls.Canvas;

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
    public AreaCreatedEventArgs(EditorTool tool, System.Windows.Int32Rect area) { Tool = tool; Area = area; }
    public EditorTool Tool { get; }
    public System.Windows.Int32Rect Area { get; }
}
