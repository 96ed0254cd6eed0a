namespace Obvitia.Audio.Resampling;

/// <summary>
/// 48 kHz → 16 kHz: a windowed-sinc low-pass FIR with <c>taps</c> coefficients, then every third
/// sample. History and phase carry across calls, so chunking does not change the output.
/// </summary>
public sealed class Decimator
{
    public const int Factor = 3;
    private const double CutoffHz = 7000, InputRateHz = 48000;

    private readonly float[] _coefficients;
    private readonly float[] _history;
    private int _phase;

    public Decimator(int taps)
    {
        _coefficients = new float[taps];
        _history = new float[taps - 1];
        var fc = CutoffHz / InputRateHz;
        double sum = 0;
        for (var i = 0; i < taps; i++)
        {
            var m = i - (taps - 1) / 2.0;
            var sinc = m == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * m) / (Math.PI * m);
            var blackman = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (taps - 1));
            _coefficients[i] = (float)(sinc * blackman);
            sum += _coefficients[i];
        }
        for (var i = 0; i < taps; i++) _coefficients[i] /= (float)sum;
    }

    /// <summary>May return an empty array when the chunk is too short to reach the next output sample.</summary>
    public float[] Process(ReadOnlySpan<float> input)
    {
        var joined = new float[_history.Length + input.Length];
        _history.CopyTo(joined, 0);
        input.CopyTo(joined.AsSpan(_history.Length));

        var output = new List<float>(input.Length / Factor + 1);
        for (; _phase < input.Length; _phase += Factor)
        {
            double acc = 0;
            // joined[_phase + taps - 1] is the newest sample of this output's window.
            for (var k = 0; k < _coefficients.Length; k++) acc += _coefficients[k] * joined[_phase + k];
            output.Add((float)acc);
        }
        _phase -= input.Length;
        joined.AsSpan(joined.Length - _history.Length).CopyTo(_history);
        return [.. output];
    }
}
