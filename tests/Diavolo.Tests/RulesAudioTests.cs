/*
 * Checks the plug-in's audio rules without running a game: the gain a listener hears, which cue
 * names count as voice, the filter for arriving sequence numbers, a byte-limited PCM cache and the
 * WAV parser behind DiavoloAudio.Duration. xUnit makes a new instance for each test, so the
 * constructor resets EngineLoop every time. The WAV theory builds each file from the Chunk, Fmt
 * and Riff helpers.
 */
using System;
using System.IO;
using System.Text;
using Diavolo;
using LocalModAudio;
using Xunit;

namespace Diavolo.Tests
{
    public class RulesAudioTests
    {
        public RulesAudioTests() { UnityEngine.EngineLoop.Reset(); }

        /// <summary>
        /// Gain is 1 within 15 m and then falls with the square of the remaining fraction to 0 at
        /// 80 m. At 47.5 m, (80-47.5)/(80-15) is 0.5, and squared that gives 0.25. The result is
        /// multiplied by the party volume clamped to 0..1, and a NaN distance gives 0 for a
        /// teammate.
        /// </summary>
        [Theory]
        [InlineData(true, false, float.NaN, 0f, 1f)]     // the owner always hears itself fully
        [InlineData(false, false, 10f, 1f, 0f)]          // not a teammate
        [InlineData(false, true, float.NaN, 1f, 0f)]
        [InlineData(false, true, 80f, 1f, 0f)]           // cut at 80 m
        [InlineData(false, true, 47.5f, 1f, 0.25f)]
        [InlineData(false, true, 10f, 0.2f, 0.2f)]       // full level within 15 m, times the party volume
        [InlineData(false, true, 15f, 2f, 1f)]           // party volume clamped to 1
        [InlineData(false, true, 0f, -1f, 0f)]           // ...and to 0
        public void ListenerGainFallsOffSquaredToZeroAt80MetresTimesPartyVolume(bool owner, bool teammate, float distance, float party, float gain)
        {
            Assert.Equal(gain, AudioMixRules.ListenerGain(owner, teammate, distance, party), 4);
        }

        [Fact]
        public void VoiceCuesAreNamedVoiceInAnyCaseOrOneOfFourNames()
        {
            // Case does not matter for the voice suffix. A name that only contains a listed word,
            // like barrage_sfx, is not voice, and null is not either.
            Assert.True(AudioMixRules.Voice("epitaph_VOICE"));
            foreach (var name in new[] { "barrage", "time-stop-r", "time-stop-main", "time-resume" }) Assert.True(AudioMixRules.Voice(name));
            Assert.False(AudioMixRules.Voice("barrage_sfx"));
            Assert.False(AudioMixRules.Voice(null));
        }

        [Fact]
        public void SequenceRejectsZeroDuplicatesAndOlderNumbersAcrossWrapAround()
        {
            // Zero is rejected, even as the first number. After that, a number passes only if it
            // is newer than the last one accepted. The comparison wraps at 2^32, so 0xFFFFFFEF
            // counts as older than 0xFFFFFFF0 and 1 counts as newer than 0xFFFFFFFF.
            var sequence = new AudioSequence();
            Assert.False(sequence.Accept(0));
            Assert.True(sequence.Accept(0xFFFFFFF0));
            Assert.False(sequence.Accept(0xFFFFFFF0));
            Assert.False(sequence.Accept(0xFFFFFFEF));
            Assert.True(sequence.Accept(0xFFFFFFFF));
            Assert.True(sequence.Accept(1));          // wrapped: 1 is newer than 0xFFFFFFFF
            Assert.False(sequence.Accept(0xFFFFFFFF)); // and 0xFFFFFFFF now older
            Assert.False(sequence.Accept(0));
            Assert.True(sequence.Accept(2));
        }

        [Fact]
        public void CacheEvictsLeastRecentlyUsedUntilTheNewClipFits()
        {
            // The limit is 10 bytes. a(5) plus b(3) is 8. Adding c(4) would make 12, so the least
            // recently used entry, b, goes, leaving 9. Adding d(6) would make 15, so a goes,
            // leaving 10.
            var cache = new PcmCache(10);
            cache.Put("a", new byte[5]); cache.Put("b", new byte[3]);
            Assert.True(cache.TryGet("a", out _));   // a is now the most recent
            cache.Put("c", new byte[4]);
            Assert.False(cache.TryGet("b", out _));
            Assert.Equal(9, cache.Bytes);
            cache.Put("d", new byte[6]);             // c was used after a, so a goes
            Assert.False(cache.TryGet("a", out _));
            Assert.True(cache.TryGet("c", out var c) && c.Length == 4);
            Assert.True(cache.TryGet("d", out _));
            Assert.Equal(10, cache.Bytes);
        }

        [Fact]
        public void CacheNeverKeepsAClipOverTheLimitAndCountsAReplacedKeyOnce()
        {
            // A clip larger than the whole limit is not stored and evicts nothing. Replacing a key
            // first subtracts its old size, so a at 7 gives 3+7=10. Replacing a with 11 bytes
            // drops a entirely, leaving b's 3.
            var cache = new PcmCache(10);
            cache.Put("a", new byte[5]); cache.Put("b", new byte[3]);
            cache.Put("huge", new byte[11]);
            Assert.False(cache.TryGet("huge", out _));
            Assert.True(cache.TryGet("a", out _) && cache.TryGet("b", out _)); // nothing evicted for it
            cache.Put("a", new byte[7]);
            Assert.Equal(10, cache.Bytes);
            cache.Put("a", new byte[11]);
            Assert.False(cache.TryGet("a", out _));
            Assert.Equal(3, cache.Bytes);
        }

        /// <summary>
        /// Writes a RIFF chunk as id, declared size and data. A pad byte is added only when the
        /// data is odd-sized and the declared size matches it, so a chunk whose size disagrees with
        /// its data gets no pad.
        /// </summary>
        static byte[] Chunk(string id, int size, byte[] data)
        {
            var s = new MemoryStream(); var w = new BinaryWriter(s);
            w.Write(Encoding.ASCII.GetBytes(id)); w.Write(size); w.Write(data);
            if ((data.Length & 1) == 1 && size == data.Length) w.Write((byte)0);
            return s.ToArray();
        }
        /// <summary>
        /// The fmt body is tag, channels, rate, byte rate, block align and bits, 16 bytes in all. A
        /// non-negative extra appends a 2-byte extension size, giving the 18-byte form.
        /// </summary>
        static byte[] Fmt(short tag, short channels, int rate, short bits, int extra = -1)
        {
            var s = new MemoryStream(); var w = new BinaryWriter(s);
            w.Write(tag); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            if (extra >= 0) w.Write((short)extra);
            return Chunk("fmt ", (int)s.Length, s.ToArray());
        }
        /// <summary>
        /// The RIFF size counts the 4-byte form type plus all the chunks. riff and wave let a case
        /// put wrong identifiers in those two places.
        /// </summary>
        static byte[] Riff(string riff, string wave, params byte[][] chunks)
        {
            var s = new MemoryStream(); var w = new BinaryWriter(s);
            int length = 4; foreach (var c in chunks) length += c.Length;
            w.Write(Encoding.ASCII.GetBytes(riff)); w.Write(length); w.Write(Encoding.ASCII.GetBytes(wave));
            foreach (var c in chunks) w.Write(c);
            return s.ToArray();
        }

        [Theory]
        [InlineData("good", 0.25f)]
        [InlineData("not-riff", -1f)]
        [InlineData("not-wave", -1f)]
        [InlineData("float-format", -1f)]
        [InlineData("8-bit", -1f)]
        [InlineData("no-channels", -1f)]
        [InlineData("no-data", -1f)]
        [InlineData("size-past-end", -1f)]
        [InlineData("negative-size", -1f)]
        [InlineData("cut-header", -1f)]
        [InlineData("short-fmt", -1f)]
        [InlineData("missing", -1f)]
        public void WavParserReadsPcm16InAnyChunkOrderAndRejectsEverythingElse(string kind, float seconds)
        {
            var pcm = new byte[8000];
            // Apart from cut-header, short-fmt and missing, each rejected case is a plain
            // fmt-then-data file with one thing wrong or left out.
            byte[] file = kind switch
            {
                // An odd-sized unknown chunk with its pad byte, data before fmt, and an 18-byte fmt: stereo 8 kHz, 8000 bytes = 0.25 s.
                "good" => Riff("RIFF", "WAVE", Chunk("LIST", 3, new byte[3]), Chunk("data", pcm.Length, pcm), Fmt(1, 2, 8000, 16, 0)),
                "not-riff" => Riff("RIFX", "WAVE", Fmt(1, 2, 8000, 16), Chunk("data", pcm.Length, pcm)),
                "not-wave" => Riff("RIFF", "AVI ", Fmt(1, 2, 8000, 16), Chunk("data", pcm.Length, pcm)),
                "float-format" => Riff("RIFF", "WAVE", Fmt(3, 2, 8000, 16), Chunk("data", pcm.Length, pcm)),
                "8-bit" => Riff("RIFF", "WAVE", Fmt(1, 2, 8000, 8), Chunk("data", pcm.Length, pcm)),
                "no-channels" => Riff("RIFF", "WAVE", Fmt(1, 0, 8000, 16), Chunk("data", pcm.Length, pcm)),
                "no-data" => Riff("RIFF", "WAVE", Fmt(1, 2, 8000, 16)),
                "size-past-end" => Riff("RIFF", "WAVE", Fmt(1, 2, 8000, 16), Chunk("data", pcm.Length + 2, pcm)),
                "negative-size" => Riff("RIFF", "WAVE", Fmt(1, 2, 8000, 16), Chunk("data", -8, pcm)),
                // Cut inside the 12-byte RIFF header.
                "cut-header" => Encoding.ASCII.GetBytes("RIFF\x04\x00"),
                // A fmt chunk that claims 4 bytes (PCM, stereo), last in the file: it cannot hold the 16 the parser reads.
                "short-fmt" => Riff("RIFF", "WAVE", Chunk("data", pcm.Length, pcm), Chunk("fmt ", 4, new byte[] { 1, 0, 2, 0 })),
                _ => null,
            };
            var name = "rules-wav-" + kind;
            // The file goes into the Audio folder beside the plug-in assembly, under a name unique
            // to the case, and is deleted afterwards. missing writes nothing at all. Every failed
            // parse must return the -1 passed in as the fallback.
            var folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Audio");
            var path = Path.Combine(folder, name + ".wav");
            Directory.CreateDirectory(folder);
            if (file != null) File.WriteAllBytes(path, file);
            try { Assert.Equal(seconds, DiavoloAudio.Duration(name, -1f), 4); }
            finally { File.Delete(path); }
        }
    }
}
