/*
 * The screenshot editor's tools.
 */
namespace ScreenRecorder.Editing;

public enum EditorTool
{
    Crop,
    Arrow,
    Line,
    Freehand,
    Text,
    Blur,
    Redact,
    Frame
}
