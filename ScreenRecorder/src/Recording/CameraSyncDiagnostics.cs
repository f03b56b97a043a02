/*
 * Collects per-frame statistics on how fresh the camera overlay was when each screen frame was
 * composited, and writes them as a plain-text report next to the recording. Observe is called once
 * per screen frame with the overlay frame in use, or with null when none was available; it updates
 * running counters and records roughly one sample per elapsed second. Save is called at the end,
 * builds the report from those counters, and ignores file errors so the report cannot fail the
 * recording.
 */
using System.Text;
using ScreenRecorder.Capture;

namespace ScreenRecorder.Recording;

internal sealed class CameraSyncDiagnostics
{
    private readonly string _outputPath;
    /// <summary>
    /// Start time in Stopwatch ticks; sample times and the report duration are measured from here.
    /// </summary>
    private readonly long _startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
    private readonly List<Sample> _samples = new();

    private long _screenFrameCount;
    private long _cameraFrameCount;
    private long _missingFrameCount;
    private long _reusedFrameCount;
    private long _lastFrameNumber;
    private long _firstObservedFrameNumber;
    private long _firstObservedFrameTimestamp;
    private long _lastObservedFrameTimestamp;
    /// <summary>
    /// Tick offset from _startedAt at which the next sample is due; starting at Stopwatch.Frequency
    /// puts the first sample at one second.
    /// </summary>
    private long _nextSampleAt;
    /// <summary>
    /// Starts at MaxValue so the first age always becomes the minimum; BuildReport prints 0 instead
    /// when no camera frame was seen.
    /// </summary>
    private double _minimumAgeMs = double.MaxValue;
    private double _maximumAgeMs;
    private double _totalAgeMs;

    public CameraSyncDiagnostics(string outputPath)
    {
        _outputPath = outputPath;
        _nextSampleAt = System.Diagnostics.Stopwatch.Frequency;
    }

    public void Observe(CameraOverlayFrame? cameraFrame)
    {
        _screenFrameCount++;
        var elapsedTicks = System.Diagnostics.Stopwatch.GetTimestamp() - _startedAt;
        if (cameraFrame is null)
        {
            _missingFrameCount++;
            AddSampleIfDue(elapsedTicks, null, null);
            return;
        }

        // Age is the time from when the app received this camera frame until this screen frame
        // used it.
        var ageMs = System.Diagnostics.Stopwatch
            .GetElapsedTime(cameraFrame.ReceivedAtTimestamp)
            .TotalMilliseconds;

        _cameraFrameCount++;
        // Zero means "not yet set", so the first non-null frame fixes the start point of the
        // delivery-rate estimate.
        if (_firstObservedFrameNumber == 0)
        {
            _firstObservedFrameNumber = cameraFrame.FrameNumber;
            _firstObservedFrameTimestamp = cameraFrame.ReceivedAtTimestamp;
        }

        _lastObservedFrameTimestamp = cameraFrame.ReceivedAtTimestamp;
        _minimumAgeMs = Math.Min(_minimumAgeMs, ageMs);
        _maximumAgeMs = Math.Max(_maximumAgeMs, ageMs);
        _totalAgeMs += ageMs;
        // The same frame number as the previous composited frame means the overlay did not advance
        // and the old image was shown again.
        if (cameraFrame.FrameNumber == _lastFrameNumber)
            _reusedFrameCount++;

        _lastFrameNumber = cameraFrame.FrameNumber;
        AddSampleIfDue(elapsedTicks, cameraFrame.FrameNumber, ageMs);
    }

    public void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_outputPath))!;
            var baseName = Path.GetFileNameWithoutExtension(_outputPath);
            // For out\a.mp4 this gives out\a-camera-sync.txt in the same folder.
            var diagnosticsPath = Path.Combine(directory, baseName + "-camera-sync.txt");
            File.WriteAllText(diagnosticsPath, BuildReport(), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The recording itself succeeded; diagnostics must not turn it into an error.
        }
    }

    private void AddSampleIfDue(long elapsedTicks, long? frameNumber, double? ageMs)
    {
        // Each call adds at most one sample, and the schedule advances one second per sample, so
        // after a long gap it catches up over several calls: calls at 2.5 s and 2.53 s both add a
        // sample, because the due time moves from 1 s to 2 s, then to 3 s.
        if (elapsedTicks < _nextSampleAt) return;

        _samples.Add(new Sample(
            (double)elapsedTicks / System.Diagnostics.Stopwatch.Frequency,
            frameNumber,
            ageMs));
        _nextSampleAt += System.Diagnostics.Stopwatch.Frequency;
    }

    private string BuildReport()
    {
        var duration = System.Diagnostics.Stopwatch
            .GetElapsedTime(_startedAt)
            .TotalSeconds;
        var averageAge = _cameraFrameCount == 0 ? 0 : _totalAgeMs / _cameraFrameCount;
        var minimumAge = _cameraFrameCount == 0 ? 0 : _minimumAgeMs;
        var reusePercent = _cameraFrameCount == 0
            ? 0
            : _reusedFrameCount * 100.0 / _cameraFrameCount;
        // The rate counts only frames actually composited. For example, frame numbers 100 to 400
        // received 10 s apart give 30 fps, and fewer than two distinct receive times give 0.
        var cameraSpan = _lastObservedFrameTimestamp > _firstObservedFrameTimestamp
            ? System.Diagnostics.Stopwatch
                .GetElapsedTime(_firstObservedFrameTimestamp, _lastObservedFrameTimestamp)
                .TotalSeconds
            : 0;
        var cameraFramesPerSecond = cameraSpan <= 0
            ? 0
            : (_lastFrameNumber - _firstObservedFrameNumber) / cameraSpan;

        var report = new StringBuilder();
        report.AppendLine("ScreenRecorder camera synchronization diagnostics");
        report.AppendLine($"Recording: {Path.GetFileName(_outputPath)}");
        report.AppendLine($"DurationSeconds: {Format(duration)}");
        report.AppendLine($"ScreenFrames: {_screenFrameCount}");
        report.AppendLine($"CameraFramesComposited: {_cameraFrameCount}");
        report.AppendLine($"MissingCameraFrames: {_missingFrameCount}");
        report.AppendLine($"ReusedCameraFrames: {_reusedFrameCount} ({Format(reusePercent)}%)");
        report.AppendLine($"EstimatedCameraDeliveryFps: {Format(cameraFramesPerSecond)}");
        report.AppendLine($"CameraFrameAgeMs.Min: {Format(minimumAge)}");
        report.AppendLine($"CameraFrameAgeMs.Average: {Format(averageAge)}");
        report.AppendLine($"CameraFrameAgeMs.Max: {Format(_maximumAgeMs)}");
        report.AppendLine();
        report.AppendLine("Samples (recording second, camera frame number, app-side frame age ms):");
        foreach (var sample in _samples)
        {
            report.AppendLine(
                $"{Format(sample.ElapsedSeconds)}, " +
                $"{sample.FrameNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "missing"}, " +
                $"{(sample.AgeMs is null ? "missing" : Format(sample.AgeMs.Value))}");
        }
        report.AppendLine();
        report.AppendLine("Note: frame age starts when FFmpeg delivers a complete frame to the app.");
        report.AppendLine("Driver or FFmpeg input buffering before delivery is not included.");
        return report.ToString();
    }

    /// <summary>
    /// Prints up to three decimals with a dot separator whatever the system culture, so 1/3 prints
    /// as 0.333 and 2.5 as 2.5.
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private sealed record Sample(double ElapsedSeconds, long? FrameNumber, double? AgeMs);
}
