/*
 * What kind of capture a recent-list entry is.
 */
namespace ScreenRecorder.UI;

public enum MediaType
{
    Screenshot,
    Video
}
