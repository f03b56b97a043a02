/*
 * The screenshot editor's tools. The viewport names cropping Area and the opaque mask Markup; both
 * are the same values as the window's Crop and Redact.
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
    Frame,
    Area = Crop,
    Markup = Redact
}
