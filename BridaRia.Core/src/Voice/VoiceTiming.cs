namespace BridaRia.Core.Voice;

// How long the device waits around the voice. The hold keeps the device from
// its next read until the spoken words are done. The delay is the beat between
// the sound and the name. It scales with the sound's length when a sound plays.
public static class VoiceTiming
{
    public static readonly TimeSpan MinDelay = TimeSpan.FromMilliseconds(400);
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMilliseconds(1500);

    // The share of the sound that plays before the voice starts.
    private const int SoundPercentBeforeVoice = 60;

    // The longest sentence at the voice's default rate.
    private static readonly TimeSpan LongestSentence = TimeSpan.FromMilliseconds(5500);

    private const double FastestSpeedup = 3;
    private const double RateSteps = 10;
    public static readonly TimeSpan MaxHold = TimeSpan.FromSeconds(15);

    // The beat before the voice when no sound plays.
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// Example: a 1 s sound waits 600 ms; 500 ms gives 300, raised to 400; 3 s gives 1800, cut to
    /// 1500. No sound waits 700 ms, unclamped.
    /// </summary>
    public static TimeSpan DelayAfter(TimeSpan? soundDuration) =>
        soundDuration is { } sound ? Clamp(TimeSpan.FromTicks(sound.Ticks * SoundPercentBeforeVoice / 100)) : DefaultDelay;

    // Every ten steps of voice rate make the longest sentence three times
    // shorter, or longer for a negative rate. The hold never exceeds MaxHold.
    public static TimeSpan HoldFor(int voiceRate)
    {
        // RateSteps is a double, so the exponent is not truncated. Rate 0 holds 1500 + 5500 = 7000
        // ms; rate 10 holds about 3333 ms; rate -10 would hold 18000 ms, capped at 15000.
        var speedup = Math.Pow(FastestSpeedup, -voiceRate / RateSteps);
        var spoken = MaxDelay + TimeSpan.FromMilliseconds(LongestSentence.TotalMilliseconds * speedup);
        return spoken < MaxHold ? spoken : MaxHold;
    }

    private static TimeSpan Clamp(TimeSpan delay) =>
        delay < MinDelay ? MinDelay : delay > MaxDelay ? MaxDelay : delay;
}
