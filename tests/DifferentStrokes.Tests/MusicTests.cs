/*
 * Checks the rowing sounds and the clips behind them. Played sounds appear in Record.Sounds as
 * strings with an "at=" time, and the tests match them by prefix. Wav builds a small RIFF file in
 * memory so that ChantClips.Decode can be checked on valid and broken headers. OffsetOf is checked
 * against each meter's stroke fractions, and the menu sliders are moved with scripted mouse
 * events.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Sounds = Stubs.Record;

namespace DifferentStrokes.Tests
{
    public class MusicTests
    {
        /// <summary>
        /// Sits to row at 2.0 s, then answers with Alpha2 at 2.5 s.
        /// </summary>
        static readonly string[] Sit = { "2.0 tap UpArrow", "2.5 tap Alpha2" };

        [Theory]
        [InlineData(false, "s2/heave_", "at=2.34", "s2/ho_", "at=3.54")]
        [InlineData(true, "DS_More0", "at=2.40", "DS_More1", "at=3.60")]
        public void RowingPlaysHeaveAndHoOnTheStrokeClockThroughTheSfxGroup(bool band, string heave, string heaveAt, string ho, string hoAt)
        {
            Host h = World.StartRendered();
            Cfg.BandSounds.Value = band;
            h.Play(Sit);
            h.RunTo(3.8);
            Assert.Contains(Sounds.Sounds, s => s.StartsWith(heave) && s.Contains(heaveAt));
            Assert.Contains(Sounds.Sounds, s => s.StartsWith(ho) && s.Contains(hoAt));
            // The "ol/" sound at 2.40 s plays only when band sounds are off.
            Assert.Equal(!band, Sounds.Sounds.Any(s => s.StartsWith("ol/") && s.Contains("at=2.40")));
            AudioMixerGroup sfx = World.Get<AudioMixerGroup>(h, "_sfx");
            // Every ship source that has a clip must output through the _sfx mixer group held by
            // the host.
            Assert.All(h.Ship.GetComponentsInChildren<AudioSource>().Where(s => s.clip != null), s => Assert.Same(sfx, s.outputAudioMixerGroup));
        }

        [Theory]
        [InlineData(true)]   // DrumsAndChant = false
        [InlineData(false)]  // the camera 200 m off
        public void NothingPlaysWithDrumsAndChantOffOrTheCameraFar(bool off)
        {
            Host h = World.StartRendered();
            if (off) Cfg.MusicEnabled.Value = false;
            else { GameCamera.instance.enabled = false; Camera.main.transform.position = h.Ship.transform.position + Vector3.up * 200f; }
            h.Play(Sit);
            h.RunTo(3.8);
            Assert.Empty(Sounds.Sounds);
        }

        [Fact]
        public void SynthMakesEveryClipAt32kHzAndNoneSilent()
        {
            World.StartRendered();
            // The public AudioClip fields plus Synth.More together make the 31 clips.
            var clips = typeof(Synth).GetFields().Where(f => f.FieldType == typeof(AudioClip)).Select(f => (AudioClip)f.GetValue(null)).Concat(Synth.More).ToList();
            Assert.Equal(31, clips.Count);
            Assert.All(clips, c =>
            {
                Assert.Equal((32000, 1), (c.frequency, c.channels));
                float[] d = new float[c.samples];
                c.GetData(d, 0);
                // Each clip's peak must fall between 0.85 and 0.95.
                Assert.InRange(d.Max(Math.Abs), 0.85f, 0.95f);
            });
        }

        static byte[] Wav(string riff, short ch, short bits, string data)
        {
            // The same four 16-bit samples are always written, whatever bits says, so the bits
            // argument only changes the header.
            short[] pcm = { 16384, -16384, 32767, -32768 };
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            // The header is 44 bytes and the data 8, so a full file is 52 bytes. The RIFF size
            // field holds 36 + 8 = 44.
            w.Write(Encoding.ASCII.GetBytes(riff)); w.Write(36 + pcm.Length * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write(ch); w.Write(8000); w.Write(8000 * ch * bits / 8);
            w.Write((short)(ch * bits / 8)); w.Write(bits);
            w.Write(Encoding.ASCII.GetBytes(data)); w.Write(pcm.Length * 2); foreach (short s in pcm) w.Write(s);
            return m.ToArray();
        }
        static AudioClip Decode(byte[] b) { return (AudioClip)World.Call(typeof(ChantClips), "Decode", b, "s2/heave_9.wav"); }

        [Theory]
        [InlineData(1, 4)]
        [InlineData(2, 2)]
        public void ChantClipsDecodes16BitPcm(short ch, int frames)
        {
            AudioClip c = Decode(Wav("RIFF", ch, 16, "data"));
            Assert.Equal((ch, 8000, frames), (c.channels, c.frequency, c.samples));
            float[] d = new float[4];
            c.GetData(d, 0);
            // Samples are divided by 32768, so 16384 → 0.5, -16384 → -0.5 and -32768 → -1. With
            // two channels the four samples make two frames.
            Assert.Equal(new[] { 0.5f, -0.5f, 32767 / 32768f, -1f }, d);
        }

        [Theory]
        [InlineData("RIFX", 1, 16, "data", 52)]
        [InlineData("RIFF", 1, 8, "data", 52)]
        [InlineData("RIFF", 3, 16, "data", 52)]
        [InlineData("RIFF", 1, 16, "junk", 52)]
        [InlineData("RIFF", 1, 16, "data", 40)]
        public void ChantClipsRejectsABadHeader(string riff, short ch, short bits, string data, int length)
        {
            // The rows, in order: a RIFX marker, 8-bit samples, three channels, a chunk named
            // "junk", and a file cut to 40 bytes inside its header.
            Assert.Null(Decode(Wav(riff, ch, bits, data).Take(length).ToArray()));
        }

        // Fractions of the stroke: heave at the catch, ho at the drive's end, drums on the last beat and the last slot.
        [Theory]
        [InlineData(4, 0.5, 0.75, 0.875)]
        [InlineData(12, 0.4, 0.8, 14 / 15.0)]
        [InlineData(2, 0.5, 4 / 6.0, 5 / 6.0)]
        [InlineData(6, 0.5, 0.5, 5 / 6.0)]
        public void StrokeEventsFallOnTheMetersGrid(int code, double ho, double drum, double lastSlot)
        {
            // For meter 4 the events fall at 0, 1/2, 3/4 and 7/8 of the stroke.
            double[] want = { 0, ho, drum, lastSlot };
            for (int i = 0; i < 4; i++)
                Assert.Equal(want[i], (double)World.Call(typeof(ShipAudio), "OffsetOf", i, Beat.DriveOf(code), code), 5);
        }

        [Fact]
        public void VolumeSliderWritesItsSettingRoundedAndMasterPlaysAPreviewTap()
        {
            Host h = World.StartRendered();
            h.Play(new[] { "1.0 menu on", "1.2 mouse 1889 277", "1.5 mouse 1772 364 down", "1.6 mouse 1740 364", "1.7 mouse 1740 364 up" });
            // The dragged chant volume is saved rounded to 0.29, and this slider plays no sound.
            Assert.Equal(0.29f, Cfg.ChantVolume.Value);
            Assert.Contains("ChantVolume = 0.29", File.ReadAllText(World.CfgFile));
            Assert.Empty(Sounds.Sounds);
            h.Play(new[] { "1.9 mouse 1772 332 down", "2.0 mouse 1772 332 up" });
            Assert.Equal(0.5f, Cfg.Volume.Value);
            // The master volume slider plays one preview tap when it is set.
            Assert.Single(Sounds.Sounds, s => s.StartsWith("DS_Outer"));
        }
    }
}
