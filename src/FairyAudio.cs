/*
 * Loads fairy voices and sound effects from resources embedded in the assembly and turns them into
 * mono Unity AudioClips. Studio recordings are read as 16-bit PCM WAV data. Game recordings are
 * decoded from a 4-bit ADPCM container, and voice cues also lose their quiet lead-in and tail.
 * Each loader yields a FairyAudio of float samples in [-1, 1) plus a sample rate. Then can append
 * one recording to another, and Clip is the final step that hands the samples to Unity.
 */
using System;
using System.IO;
using UnityEngine;

namespace Ellavex.WispFairy;
internal sealed class FairyAudio
{
    /// <summary>
    /// Mono samples scaled to [-1, 1), played at rate samples per second.
    /// </summary>
    private readonly float[] samples;
    private readonly int rate;

    private FairyAudio(float[] samples, int rate) { this.samples = samples; this.rate = rate; }

    /// <summary>
    /// Builds a non-streaming, single-channel clip whose length equals the sample count and copies
    /// every sample into it at offset 0.
    /// </summary>
    internal AudioClip Clip(string name)
    {
        AudioClip clip = AudioClip.Create(name, samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// English calls ordered at or before Stealth in the Call enum come from the top-level "Fairy."
    /// resources. Every other language or call comes from "Fairy.voices." with the language code
    /// and call joined by an underscore.
    /// </summary>
    internal static FairyAudio Studio(string code, Call call) =>
        Studio(code == "en" && call <= Call.Stealth ? "Fairy." + call : "Fairy.voices." + code + "_" + call);

    internal static FairyAudio Studio(string name)
    {
        using Stream data = typeof(FairyAudio).Assembly.GetManifestResourceStream(name + ".wav")
            ?? throw new FileNotFoundException(name);
        using BinaryReader input = new(data);
        // Reads the sample rate from offset 24 of the WAV header. The data chunk size is then read
        // at offset 40, which leaves the stream at offset 44, where the samples are assumed to
        // start.
        data.Position = 24;
        int rate = input.ReadInt32();
        data.Position = 40;
        // The byte count is halved because each sample is a 16-bit value, so a chunk of 96000
        // bytes gives 48000 samples.
        int count = input.ReadInt32() / 2;
        float[] values = new float[count];
        // Dividing by 32768 maps -32768..32767 onto -1 to just under 1.
        for (int i = 0; i < count; ++i) values[i] = input.ReadInt16() / 32768f;
        return new(values, rate);
    }

    /// <summary>
    /// Looks up the recording by the language's code in FairyWords.Codes and the cue name, and
    /// trims its silence.
    /// </summary>
    internal static FairyAudio ReadGameVoice(FairyLanguage lang, string cue) =>
        ReadOriginal("Fairy.originals." + FairyWords.Codes[(int)lang] + "_" + cue + ".bwav", trimSilence: true);

    internal static AudioClip ReadTargetSound() =>
        ReadOriginal("Fairy.sfx.SE_Navi_LockOnEnemy.bwav", trimSilence: false).Clip("SE_Navi_LockOnEnemy");

    /// <summary>
    /// Decodes a mono ADPCM recording. Each frame is 8 bytes: one header byte holding the predictor
    /// pair index and the scale shift, then seven bytes of two 4-bit codes each. A frame therefore
    /// yields 14 samples, and the last frame may be cut short.
    /// </summary>
    private static FairyAudio ReadOriginal(string resource, bool trimSilence)
    {
        using Stream data = typeof(FairyAudio).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException("Missing original recording " + resource);
        using BinaryReader input = new(data);
        // Needs at least 92 bytes for the fixed header fields read below, plus the expected
        // signature and byte-order mark.
        if (data.Length < 92 || input.ReadUInt32() != 0x56415742u || input.ReadUInt16() != 0xFEFF)
            throw new InvalidDataException("BWAV header");
        data.Position = 14; if (input.ReadUInt16() != 1 || input.ReadUInt16() != 1)
            throw new InvalidDataException("Expected mono DSP recording");
        data.Position = 20; int rate = input.ReadInt32();
        data.Position = 28; int count = input.ReadInt32();
        short[] coefficients = new short[16]; for (int i = 0; i < coefficients.Length; ++i) coefficients[i] = input.ReadInt16();
        data.Position = 68; long audioOffset = input.ReadUInt32();
        // Limits the recording to 8–96 kHz and at most 12 seconds. It also checks that all frames
        // fit in the stream: 28 samples need (28 + 13) / 14 = 2 frames, which is 16 bytes from
        // audioOffset.
        if (rate < 8000 || rate > 96000 || count <= 0 || count > rate * 12 || audioOffset < 92 || audioOffset + ((count + 13) / 14) * 8 > data.Length)
            throw new InvalidDataException("BWAV sample bounds");

        // The decoder starts from the two previous output samples stored in the header, not from
        // zero, and then jumps to the frame data.
        data.Position = 86; int history = input.ReadInt16(), secondHistory = input.ReadInt16(); data.Position = audioOffset;
        float[] values = new float[count]; int sample = 0;
        while (sample < count)
        {
            // The high nibble picks one of eight coefficient pairs, hence the index 2 × n into the
            // sixteen stored coefficients. The low nibble gives a scale of 2 to that power, so a
            // low nibble of 3 multiplies each code by 8.
            byte header = input.ReadByte(); int coefficient = 2 * (header >> 4); int scale = 1 << (header & 15);
            if (coefficient >= coefficients.Length) throw new InvalidDataException("DSP predictor");
            for (int block = 0; block < 7; ++block)
            {
                int pair = input.ReadByte();
                // The high nibble is decoded first, then the low one. The sample < count guard
                // stops partway through the last frame.
                for (int shift = 4; shift >= 0 && sample < count; shift -= 4)
                {
                    int code = pair >> shift & 15; if (code >= 8) code -= 16;
                    // The coefficients are fixed point with 11 fractional bits. The code is scaled
                    // up by 2048 to match, 1024 rounds to nearest, and the shift by 11 returns to
                    // sample units before clamping to the 16-bit range.
                    long raw = ((long)code * scale * 2048 + (long)coefficients[coefficient] * history +
                        (long)coefficients[coefficient + 1] * secondHistory + 1024) >> 11;
                    secondHistory = history; history = (int)Math.Max(short.MinValue, Math.Min(short.MaxValue, raw));
                    values[sample++] = history / 32768f;
                }
            }
        }
        // Sound effects keep their full length, including leading and trailing quiet.
        if (!trimSilence) return new(values, rate);
        // Scans inward from both ends for the first and last samples at or above 0.004. If the
        // whole recording is quieter than that, both indices meet at the last sample.
        int first = 0, last = count - 1;
        while (first < last && Mathf.Abs(values[first]) < 0.004f) ++first;
        while (last > first && Mathf.Abs(values[last]) < 0.004f) --last;
        // Keeps rate / 35 samples before the first loud sample and rate / 15 after the last one.
        // At 48000 Hz that is 1371 and 3200 samples, so soft onsets and decays are not clipped.
        first = Math.Max(0, first - rate / 35); last = Math.Min(count - 1, last + rate / 15);
        float[] trimmed = new float[last - first + 1]; Array.Copy(values, first, trimmed, 0, trimmed.Length);
        return new(trimmed, rate);
    }

    /// <summary>
    /// The result keeps this recording's rate. The zero-filled array puts rate / 10 samples of
    /// silence (0.1 s) between the two parts.
    /// </summary>
    internal FairyAudio Then(FairyAudio next)
    {
        int pause = samples.Length + rate / 10;
        // Stretches next to this recording's rate: 12000 samples at 24000 Hz become 24000 samples
        // when this rate is 48000 Hz.
        int length = Mathf.RoundToInt(next.samples.Length * (float)rate / next.rate);
        float[] joined = new float[pause + length]; Array.Copy(samples, joined, samples.Length);
        for (int i = 0; i < length; ++i)
        {
            // Maps each output index back to a fractional source position and interpolates
            // linearly between neighbouring samples. In the 24000 to 48000 Hz case, i = 1 reads
            // halfway between source samples 0 and 1. Clamping keeps the last index in bounds.
            double source = i * (double)next.rate / rate, left = Math.Min(source, next.samples.Length - 1);
            int first = (int)left;
            joined[pause + i] = Mathf.Lerp(next.samples[first], next.samples[Math.Min(first + 1, next.samples.Length - 1)], (float)(left - first));
        }
        return new(joined, rate);
    }
}
