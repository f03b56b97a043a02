/*
 * Records what the computer plays (WASAPI loopback, through NAudio) into a WAV file beside the
 * recording's parts. Loopback delivers nothing while nothing plays, so gaps are filled with silence
 * to keep the file in step with the video's clock.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace ScreenRecorder.Recording;

internal sealed class SystemAudioRecorder : IDisposable
{
    private readonly WasapiLoopbackCapture _capture = new();
    private readonly WaveFileWriter _writer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SystemAudioRecorder(string path)
    {
        _writer = new WaveFileWriter(path, _capture.WaveFormat);
        _capture.DataAvailable += (_, e) =>
        {
            FillSilence(e.BytesRecorded);
            _writer.Write(e.Buffer, 0, e.BytesRecorded);
        };
        _capture.RecordingStopped += (_, e) =>
        {
            FillSilence(0);
            _writer.Dispose();
            if (e.Exception is { } error) _stopped.TrySetException(error);
            else _stopped.TrySetResult();
        };
        try { _capture.StartRecording(); }
        catch
        {
            // Nothing keeps the file open when the recording never starts.
            _writer.Dispose();
            _capture.Dispose();
            throw;
        }
    }

    public Task StopAsync()
    {
        _capture.StopRecording();
        return _stopped.Task;
    }

    /// <summary>
    /// Writes zeros for the time that passed without data, when that is more than a tenth of a second.
    /// </summary>
    private void FillSilence(int arriving)
    {
        var format = _capture.WaveFormat;
        var expected = (long)(_clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) / format.BlockAlign * format.BlockAlign;
        var missing = expected - _writer.Length - arriving;
        if (missing > format.AverageBytesPerSecond / 10) _writer.Write(new byte[missing], 0, (int)missing);
    }

    public void Dispose() => _capture.Dispose();
}
