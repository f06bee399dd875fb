using NAudio.Wave;

namespace Alsanex.Controls;

// Generador de tono senoidal.
internal class SineWaveProvider : WaveProvider32
{
    private readonly float _frequency;
    private readonly float _amplitude;
    private int _sample;

    public SineWaveProvider(float frequency, float amplitude)
    {
        _frequency = frequency;
        _amplitude = amplitude;
        SetWaveFormat(44100, 1);
    }

    public override int Read(float[] buffer, int offset, int sampleCount)
    {
        for (int i = 0; i < sampleCount; i++)
        {
            // t is derived from the running sample counter, so the phase stays continuous across
            // Read calls. For example, sample 22050 at 44100 Hz gives t = 0.5 s.
            double t = (double)_sample++ / WaveFormat.SampleRate;
            buffer[offset + i] = (float)(Math.Sin(2.0 * Math.PI * _frequency * t) * _amplitude);
        }
        // The source never ends, so it always fills the whole request.
        return sampleCount;
    }
}

// Alterna tono / silencio indefinidamente (ciclo tono+silencio calculado en samples).
internal class LoopStream : WaveStream
{
    private readonly WaveProvider32 _source;
    private readonly int _toneMs;
    private readonly int _silenceMs;
    private long _position;
    private readonly int _toneSamples;   // samples que dura el tono
    private readonly int _silenceSamples; // samples que dura el silencio
    private readonly int _cycleSamples;   // tono + silencio

    public LoopStream(WaveProvider32 source, int toneMs, int silenceMs)
    {
        _source = source;
        _toneMs = toneMs;
        _silenceMs = silenceMs;
        // At 44100 Hz, toneMs 1000 gives 44100 tone samples and silenceMs 2000 gives 88200, so one
        // cycle is 132300 samples.
        _toneSamples = (int)(source.WaveFormat.SampleRate * toneMs / 1000.0);
        _silenceSamples = (int)(source.WaveFormat.SampleRate * silenceMs / 1000.0);
        // toneMs and silenceMs must not both round to zero samples, because Read takes the
        // position modulo this cycle length.
        _cycleSamples = _toneSamples + _silenceSamples;
    }

    public override WaveFormat WaveFormat => _source.WaveFormat;
    public override long Length => long.MaxValue;
    public override long Position { get => _position; set => _position = value; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // WaveFormat.BitsPerSample suele ser 32 (float); el tamaño en bytes de cada muestra es BitsPerSample/8.
        int bytesPerSample = WaveFormat.BitsPerSample / 8;
        int samplesInBuffer = count / bytesPerSample;
        var samples = new float[samplesInBuffer];
        for (int i = 0; i < samplesInBuffer; i++)
        {
            // Position counts output samples rather than bytes, so the tone/silence pattern
            // depends only on how many samples have been emitted.
            int posInCycle = (int)(_position % _cycleSamples);
            _position++;

            // The source advances only during tone, so each tone burst resumes the sine exactly
            // where the previous burst stopped.
            if (posInCycle < _toneSamples)
            {
                // Durante el tono, lee la siguiente muestra de la fuente.
                var tmp = new float[1];
                _source.Read(tmp, 0, 1);
                samples[i] = tmp[0];
            }
            else
            {
                // En silencio, emite un 0 sin consumir muestras de la fuente.
                samples[i] = 0f;
            }
        }
        Buffer.BlockCopy(samples, 0, buffer, offset, count);
        return count;
    }
}
