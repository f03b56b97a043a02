/*
 * What the record button shows: idle, recording, or saving the finished recording.
 */
namespace ScreenRecorder.UI;

public enum RecordingUiState
{
    Idle,
    Recording,
    Saving
}
