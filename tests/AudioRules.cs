/*
 * Checks FairyAudio's readers of WAV and BWAV resources. A Harmony prefix patches the runtime
 * assembly's GetManifestResourceStream to hand back bytes held in served. Each test builds a file
 * in memory and registers it under a resource name only while the reading call runs. It then
 * compares the resulting clip's frequency and samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Ellavex.WispFairy.Tests;

public class AudioRules
{
    private const string Target = "Fairy.sfx.SE_Navi_LockOnEnemy.bwav";
    private static readonly Dictionary<string, byte[]> served = new();

    static AudioRules() => new Harmony("tests.resources").Patch(
        typeof(FairyAudio).Assembly.GetType().GetMethod("GetManifestResourceStream", new[] { typeof(string) }),
        new HarmonyMethod(AccessTools.Method(typeof(AudioRules), nameof(Serve), new[] { typeof(string), typeof(Stream).MakeByRefType() })));

    /// <summary>
    /// Returning false skips the real method so the stored bytes are read. Unknown names fall
    /// through to the assembly's own resources.
    /// </summary>
    private static bool Serve(string name, ref Stream __result)
    {
        if (!served.TryGetValue(name, out var data)) return true;
        __result = new MemoryStream(data);
        return false;
    }

    /// <summary>
    /// The finally block removes the entry even when use throws, which the invalid-data tests rely
    /// on.
    /// </summary>
    internal static T Serve<T>(string name, byte[] data, Func<T> use)
    {
        served[name] = data;
        try { return use(); } finally { served.Remove(name); }
    }

    /// <summary>
    /// Writes value little-endian over size bytes; for example, 0x1234 at size 2 gives 0x34 then
    /// 0x12.
    /// </summary>
    private static void Put(byte[] b, int at, long value, int size)
    {
        for (int i = 0; i < size; ++i) b[at + i] = (byte)(value >> 8 * i);
    }

    /// <summary>
    /// Only the rate at offset 24 and the data byte length at offset 40 are filled. The count may
    /// be smaller than the number of samples written.
    /// </summary>
    private static byte[] Wav(int rate, int count, params short[] samples)
    {
        var b = new byte[44 + 2 * samples.Length];
        Put(b, 24, rate, 4); Put(b, 40, 2 * count, 4);
        for (int i = 0; i < samples.Length; ++i) Put(b, 44 + 2 * i, samples[i], 2);
        return b;
    }

    private static byte[] Bwav(int rate, int count, short[] k, short h1, short h2, byte[] audio)
    {
        var b = new byte[92 + audio.Length];
        foreach (var (at, v, n) in new (int, long, int)[] { (0, 0x56415742, 4), (4, 0xFEFF, 2), (14, 1, 2), (16, 1, 2), (20, rate, 4), (28, count, 4), (68, 92, 4), (86, h1, 2), (88, h2, 2) })
            Put(b, at, v, n);
        for (int i = 0; i < k.Length; ++i) Put(b, 32 + 2 * i, k[i], 2);
        audio.CopyTo(b, 92);
        return b;
    }

    [Fact]
    public void StudioWavReadsRateCountAndScaledSamples()
    {
        var clip = Serve("Fairy.t.wav", Wav(22050, 3, 16384, -32768, 32767, 1000), () => FairyAudio.Studio("Fairy.t").Clip("x"));
        Assert.Equal(22050, clip.frequency);
        // Samples are value/32768, so 16384 gives 0.5. The fourth sample is dropped because the
        // count is 3.
        Assert.Equal(new[] { 0.5f, -1f, 32767 / 32768f }, clip.Samples);
        Assert.Throws<FileNotFoundException>(() => FairyAudio.Studio("Fairy.none"));
    }

    [Fact]
    public void BrokenBwavHeadersAreInvalidData()
    {
        var good = Bwav(8000, 14, new short[16], 0, 0, new byte[54864]);
        Assert.Equal(14, Serve(Target, good, FairyAudio.ReadTargetSound).Samples.Length);
        // Each fault alters one field of the good file: a rate of 7999 or 96001, a count of 0 or
        // 96001, an audio offset of 91 or past the end, or a changed first audio byte.
        var faults = new (int At, long Value, int Size)[]
        {
            (0, 0x56415743, 4), (4, 0xFFFE, 2), (14, 2, 2), (16, 2, 2), (20, 7999, 4), (20, 96001, 4),
            (28, 0, 4), (28, 96001, 4), (68, 91, 4), (68, good.Length - 7, 4), (92, 0x80, 1),
        };
        foreach (var (at, value, size) in faults)
        {
            var bad = (byte[])good.Clone();
            Put(bad, at, value, size);
            Assert.Throws<InvalidDataException>(() => Serve(Target, bad, FairyAudio.ReadTargetSound));
        }
        Assert.Throws<InvalidDataException>(() => Serve(Target, good[..14], FairyAudio.ReadTargetSound));
    }

    [Fact]
    public void DspFramesDecodeByPredictorScaleAndHistory()
    {
        var k = new short[] { 3072, 0, 4096, -2048 };
        var audio = new byte[] { 0x12, 0x1F, 0x80, 0, 0, 0, 0, 0, 0x0C, 0x77, 0x80, 0x10, 0, 0, 0, 0 };
        var clip = Serve(Target, Bwav(8000, 17, k, 100, 40, audio), FairyAudio.ReadTargetSound);
        // Frame 1: 4·code + 2h - h2, so 4 + 200 - 40 = 164. Frame 2: 4096·code + 1.5h rounded; 28672 + 44268 clamps to 32767, then -32768 + 49151.
        Assert.Equal(new[] { 164, 224, 252, 280, 308, 336, 364, 392, 420, 448, 476, 504, 532, 560, 29512, 32767, 16383 }, clip.Samples.Select(s => (int)(s * 32768)));
        Assert.Equal(8000, clip.frequency);
    }

    [Theory]
    [InlineData(1000, 300, 310, 72, 772)]
    [InlineData(400, 100, 300, 0, 400)]
    [InlineData(1000, -1, -1, 771, 229)]
    public void VoicesLoseQuietEndsButKeepMargins(int count, int a, int b, int first, int length)
    {
        // 128 is under 0.004·32768 and 256 over; 8000 Hz keeps 228 samples before and 533 after.
        Func<int, int> code = i => i == a ? 2 : i == b ? -2 : 1;
        // Each 8-byte frame holds 14 samples, rounded up, so 1000 samples take 72 frames.
        var audio = new byte[(count + 13) / 14 * 8];
        // Two 4-bit codes follow the frame's first byte in each byte, with the even sample in the
        // high half.
        for (int i = 0; i < count; ++i) audio[i / 14 * 8 + 1 + i % 14 / 2] |= (byte)((code(i) & 15) << 4 - i % 2 * 4);
        for (int f = 0; f < audio.Length; f += 8) audio[f] = 7;
        var clip = Serve("Fairy.originals.en_trim.bwav", Bwav(8000, count, new short[16], 0, 0, audio),
            () => FairyAudio.ReadGameVoice(FairyLanguage.English, "trim").Clip("x"));
        // With all coefficients and history zero, each sample is its code times 128. For example,
        // loud codes at 300 and 310 keep samples 72 through 843.
        Assert.Equal(Enumerable.Range(first, length).Select(i => code(i) * 128 / 32768f), clip.Samples);
    }

    [Fact]
    public void ThenPausesATenthAndResamplesTheNextPart()
    {
        var clip = Serve("Fairy.a.wav", Wav(100, 2, 16384, -32768), () => Serve("Fairy.b.wav", Wav(50, 3, 16384, -16384, 8192),
            () => FairyAudio.Studio("Fairy.a").Then(FairyAudio.Studio("Fairy.b")).Clip("x")));
        Assert.Equal(100, clip.frequency);
        // The 10 zeros are a tenth of a second at 100 Hz. Part b, at 50 Hz, is doubled with
        // midpoints (0.5, 0, -0.5, -0.125, 0.25), and its last sample repeats.
        Assert.Equal(new[] { 0.5f, -1f }.Concat(new float[10]).Concat(new[] { 0.5f, 0f, -0.5f, -0.125f, 0.25f, 0.25f }), clip.Samples);
    }
}
