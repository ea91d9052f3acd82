/*
 * The media jobs run through Portal with files written into Media/ beside the plug-in's DLL:
 * the radio and its shuffle, the closing anthem, the rail sounds, the broadcast panels, and what
 * a missing or broken file leaves out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalbeVex;
using OggVorbisEncoder;
using StbImageWriteSharp;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace JalbeVex.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and Dispose give every test an
    /// empty Media folder and delete it recursively afterwards, together with whatever files that
    /// test wrote.
    /// </summary>
    public class MediaTests : IDisposable
    {
        /// <summary>
        /// The folder sits beside the assembly that holds Portal, and it is static, so every test
        /// of the class shares one path.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetDirectoryName(typeof(Portal).Assembly.Location), "Media");
        public MediaTests() => Directory.CreateDirectory(Folder);
        public void Dispose() => Directory.Delete(Folder, true);

        /// <summary>Writes a mono 8 kHz tone of the given length as an Ogg Vorbis file.</summary>
        static void Ogg(string name, float seconds)
        {
            // Variable-bit-rate setup for one channel at 8000 samples per second, so a clip of s
            // seconds holds s * 8000 samples: 20 s gives 160000.
            var info = VorbisInfo.InitVariableBitRate(1, 8000, 0.1f);
            var ogg = new OggStream(1);
            using var file = File.Create(Path.Combine(Folder, name));
            // Writes out each finished page, header and then body. With force true it also pushes
            // out a partly filled page, which the header packets and the stream's tail need.
            void Flush(bool force) { while (ogg.PageOut(out var page, force)) { file.Write(page.Header); file.Write(page.Body); } }
            // Vorbis requires the identification, comment and codebook headers in this order
            // before any audio, and the forced flush below puts them on pages ahead of the first
            // audio packet.
            ogg.PacketIn(HeaderPacketBuilder.BuildInfoPacket(info));
            ogg.PacketIn(HeaderPacketBuilder.BuildCommentsPacket(new Comments()));
            ogg.PacketIn(HeaderPacketBuilder.BuildBooksPacket(info));
            Flush(true);
            var state = ProcessingState.Create(info);
            // The cast truncates the length, so 0.2 s gives 1600 samples. Each sample is a sine at
            // 0.2 radians per sample with amplitude 0.3.
            var tone = new float[(int)(seconds * 8000)];
            for (int i = 0; i < tone.Length; i++) tone[i] = 0.3f * MathF.Sin(i * 0.2f);
            state.WriteData(new[] { tone }, tone.Length, 0);
            // Ending the stream lets the encoder emit its last packets. The loop drains all of
            // them, flushing only full pages, and the forced flush after it writes the final
            // partial page.
            state.WriteEndOfStream();
            while (state.PacketOut(out var packet)) { ogg.PacketIn(packet); Flush(false); }
            Flush(true);
        }
        /// <summary>
        /// Always writes five files, Alranix1.ogg to Alranix5.ogg, of equal length; the shuffle
        /// test counts bags of that size.
        /// </summary>
        static void Radio(float seconds) { for (int i = 1; i <= 5; i++) Ogg("Alranix" + i + ".ogg", seconds); }
        static void Jpg(int width, int height)
        {
            using var file = File.Create(Path.Combine(Folder, "Still.jpg"));
            // An all-zero RGB buffer of three bytes per pixel, written at quality 80 and always
            // named Still.jpg.
            new ImageWriter().WriteJpg(new byte[width * height * 3], width, height, ColorComponents.RedGreenBlue, file, 80);
        }
        /// <summary>
        /// Searches every AudioSource in the scene by GameObject name and returns null when none
        /// matches.
        /// </summary>
        static AudioSource Source(string name) => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).FirstOrDefault(a => a.name == name);
        /// <summary>
        /// Reads the texture of each MeshRenderer named Feed from its shared material; an empty
        /// array means no panel was built.
        /// </summary>
        static Texture[] Panels() => UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Where(r => r.name == "Feed").Select(r => r.sharedMaterial.mainTexture).ToArray();

        [Fact]
        public void RadioPlaysAtTheVolumeSettingAndDucksInTheMenu()
        {
            // With 20 s tracks, the clip length checked below must come from the decoded file, to
            // within a tenth of a second.
            Radio(20f);
            var run = new Run();
            var radio = Source("Alranix FM");
            run.WaitFor(() => radio.isPlaying, 600f);
            run.Wait(4f);
            Assert.StartsWith("Alranix", radio.clip.name);
            Assert.InRange(radio.clip.length, 19.9f, 20.1f);
            Assert.Equal(0.5f, radio.volume, 3);
            // Pausing in the menu is expected to bring the volume from 0.5 to 0.14 within 0.1 s.
            MenuManager.instance.Pause(true);
            run.Wait(0.1f);
            Assert.Equal(0.14f, radio.volume, 3);
        }

        [Fact]
        public void ShuffleDealsEveryTrackOnceABagAndNeverRepeatsOnRefill()
        {
            // Tracks of 0.2 s change within a step or two of 0.25 s each, so 30 track changes pile
            // up quickly.
            Radio(0.2f);
            // Sampling from the radio's first frame: a first track that ended before it began would shift the bags.
            var run = new Run(settle: 0f);
            AudioSource radio = null;
            run.WaitFor(() => (radio = Source("Alranix FM")) != null);
            var played = new List<string>();
            AudioClip last = null;
            while (played.Count < 30)
            {
                Engine.Step(0.25f);
                // An entry is recorded each time the clip reference differs from the last one
                // seen.
                if (radio.clip && radio.clip != last) played.Add((last = radio.clip).name);
            }
            // Splits the 30 names into six windows of five, starting at 0, 5, …, 25, and each
            // window must hold five different names.
            for (int bag = 0; bag < 30; bag += 5) Assert.Equal(5, played.Skip(bag).Take(5).Distinct().Count());
            // Neighbours differ across bag edges too, for example indices 4 and 5, the last of one
            // bag and the first of the refill.
            for (int i = 1; i < 30; i++) Assert.NotEqual(played[i - 1], played[i]);
        }

        [Fact]
        public void AnthemTakesOverFromTheRadioSeekedToTheClosingAge()
        {
            // 120 s tracks keep the radio playing when the closing stage begins; the 30 s anthem
            // is what takes over from it.
            Radio(120f);
            Ogg("DataStar.ogg", 30f);
            var run = new Run();
            run.ToClosing();
            var radio = Source("Alranix FM");
            Assert.True(radio.isPlaying);
            run.WaitFor(() => run.Age > 2f, 3f);
            var anthem = Source("Analog Dreams");
            Assert.True(anthem.isPlaying);
            Assert.Equal("DataStar", anthem.clip.name);
            // The anthem's position must be within 0.2 s of the time since the stage's start
            // stamp, so it starts seeked rather than from zero.
            Assert.InRange(anthem.time - run.Age, -0.2f, 0.2f);
            Assert.Equal(0.67f, anthem.volume, 3);
            Assert.False(radio.isPlaying);
        }

        [Fact]
        public void WheelsLoopOnTheRideAndTheCabClicksOnLanding()
        {
            var run = new Run();
            run.ToRide();
            var wheels = Source("Wheel bearings");
            run.WaitFor(() => wheels.isPlaying, 8f);
            run.Wait(0.5f);
            Assert.True(wheels.loop);
            Assert.Equal(0.192f, wheels.volume, 3);
            // Only the first obstacle is cleared, which is enough to reach a landing; the wait
            // then looks for a one-shot on the Cab source at volume 0.44, within 0.001.
            run.RideJumping(1);
            var cab = Source("Cab");
            run.WaitFor(() => cab.OneShots.Any(s => Math.Abs(s.volume - 0.44f) < 1e-3f), 3f);
        }

        [Fact]
        public void PanelsShowThePosterThenTheVideoAndFallBackWhenItFails()
        {
            // A 64×36 poster with no video present; every panel is expected to carry that
            // Texture2D.
            Jpg(64, 36);
            new Run();
            Assert.NotEmpty(Panels());
            Assert.All(Panels(), t => Assert.Equal(64, Assert.IsType<Texture2D>(t).width));
            // Sixteen zero bytes as the video file; with it present, the next run's panels show a
            // 432×768 texture instead of the poster.
            File.WriteAllBytes(Path.Combine(Folder, "Alranix.mp4"), new byte[16]);
            var run = new Run();
            run.Wait(0.1f);
            Assert.All(Panels(), t => Assert.Equal((432, 768), (t.width, t.height)));
            // Settle 0 and a wait for the VideoPlayer to exist. Deleting the file after that is
            // expected to put the Texture2D poster back within 0.1 s.
            run = new Run(settle: 0f);
            run.WaitFor(() => UnityEngine.Object.FindFirstObjectByType<VideoPlayer>(), 3f);
            File.Delete(Path.Combine(Folder, "Alranix.mp4"));
            run.Wait(0.1f);
            Assert.All(Panels(), t => Assert.IsType<Texture2D>(t));
        }

        [Fact]
        public void BrokenMediaLeavesTheRunSilentAndTheRadioStopsAfterFiveMisses()
        {
            // Every file is 64 zero bytes, so none of them can be decoded.
            foreach (var name in new[] { "Alranix1.ogg", "Alranix2.ogg", "Alranix3.ogg", "Alranix4.ogg", "Alranix5.ogg", "DataStar.ogg", "Still.jpg" })
                File.WriteAllBytes(Path.Combine(Folder, name), new byte[64]);
            var run = new Run();
            run.Wait(2f);
            Assert.Null(Source("Alranix FM").clip);
            Assert.Null(Source("Analog Dreams").clip);
            Assert.Empty(Panels());
            // Valid 1 s tracks are written only after the failed loads. A further 12 s without any
            // clip is what the test reads as the radio having stopped retrying.
            Radio(1f);
            run.Wait(12f);
            Assert.Null(Source("Alranix FM").clip);
        }
    }
}
