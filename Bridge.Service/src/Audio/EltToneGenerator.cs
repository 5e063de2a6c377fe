using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace Bridge.Service.Audio;

/// <summary>
/// Generates the emergency locator transmitter (ELT) audio tone.
/// </summary>
public sealed class EltToneGenerator : IDisposable
{
    private readonly ILogger<EltToneGenerator> _logger;
    private WaveOutEvent? _waveOut;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    // Audible swept tone spec (300-1600 Hz, 750 ms).
    private const float MinFrequency = 300f;
    private const float MaxFrequency = 1600f;
    private const float SweepDuration = 0.75f;
    private const int SampleRate = 44100;

    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;

    public EltToneGenerator(ILogger<EltToneGenerator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Starts playing the ELT tone continuously (looped).
    /// For a timed tone, use PlayForDurationAsync instead.
    /// </summary>
    public void Start()
    {
        if (_disposed) return;
        // A second Start while playing is ignored and keeps the existing _cts.
        if (IsPlaying)
        {
            _logger.LogDebug("[ELT Tone] Already playing");
            return;
        }

        try
        {
            // Lets Stop cancel a pending PlayForDurationAsync delay.
            _cts = new CancellationTokenSource();
            var provider = new EltSweepToneProvider(SampleRate, MinFrequency, MaxFrequency, SweepDuration);

            _waveOut = new WaveOutEvent();
            _waveOut.Init(provider);
            _waveOut.Play();

            _logger.LogInformation("[ELT Tone] Started playing");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ELT Tone] Failed to start playback");
            Stop();
        }
    }

    /// <summary>
    /// Plays the ELT tone for the specified duration.
    /// </summary>
    public async Task PlayForDurationAsync(TimeSpan duration, CancellationToken ct = default)
    {
        if (_disposed) return;

        // If a tone is already playing, Start leaves it running, and this call still stops it when
        // the delay ends.
        Start();

        try
        {
            // Ends early on caller cancellation or when a Stop call elsewhere cancels _cts.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts?.Token ?? CancellationToken.None);
            await Task.Delay(duration, linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Expected on cancellation
        }
        finally
        {
            Stop();
        }
    }

    /// <summary>
    /// Stops playing the ELT tone.
    /// </summary>
    public void Stop()
    {
        if (_waveOut != null)
        {
            try
            {
                _waveOut.Stop();
                _waveOut.Dispose();
                _logger.LogInformation("[ELT Tone] Stopped");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[ELT Tone] Error stopping playback");
            }
            _waveOut = null;
        }

        // Cancelling after playback stops wakes any PlayForDurationAsync wait. Its finally calls
        // Stop again, which then finds nothing to release.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Sample provider that generates a swept-frequency tone (linear up-sweep that restarts each period).
    /// </summary>
    private sealed class EltSweepToneProvider : ISampleProvider
    {
        private readonly int _sampleRate;
        private readonly float _minFreq;
        private readonly float _maxFreq;
        private readonly float _sweepDuration;
        private readonly int _samplesPerSweep;

        private int _sampleIndex;
        private double _phase;

        public WaveFormat WaveFormat { get; }

        public EltSweepToneProvider(int sampleRate, float minFreq, float maxFreq, float sweepDuration)
        {
            _sampleRate = sampleRate;
            _minFreq = minFreq;
            _maxFreq = maxFreq;
            _sweepDuration = sweepDuration;
            // 44100 x 0.75 = 33075 samples per sweep.
            _samplesPerSweep = (int)(sampleRate * sweepDuration);

            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Linear sweep-frequency calculation: ramp up, reset at end of each sweep
                float t = (float)(_sampleIndex % _samplesPerSweep) / _samplesPerSweep;
                float instantFreq = _minFreq + (_maxFreq - _minFreq) * t;

                // Phase increment for this sample
                double phaseIncrement = 2 * Math.PI * instantFreq / _sampleRate;

                _phase += phaseIncrement;
                // Wrapping keeps the phase small, so Math.Sin precision does not drift over long
                // loops.
                if (_phase > 2 * Math.PI)
                    _phase -= 2 * Math.PI;

                // Generate sine wave sample (-1 to 1, scaled to 70%)
                buffer[offset + i] = (float)(Math.Sin(_phase) * 0.7);

                _sampleIndex++;
            }

            // Always fills the whole buffer, so the stream never ends and playback runs until
            // Stop.
            return count;
        }
    }
}
