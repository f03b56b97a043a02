/*
 * Immutable text annotation; Id keeps its identity across copies made with changed fields.
 */
using System.Windows;
using System.Windows.Media;

namespace ScreenRecorder.Editing;

public sealed record EditableText(Guid Id, string Text, Point Position, Brush Brush, double FontSize);
