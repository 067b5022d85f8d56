/*
 * Tests the per-player voice widget through the World harness: a remote voice's meter, the volume
 * slider, and the stored volume factors. Each test calls World.Start first, then Step to advance
 * frames before reading the UI.
 */
using UnityEngine;
using Xunit;

namespace LoadingWidget.Tests
{
    public class VoiceTests
    {
        [Fact]
        public void Meter_GrowsTowardTheRemoteVoicesLoudness()
        {
            World.Start();
            World.Voice(World.Players[1], 0.1f);
            World.Step();
            float first = World.Find("Meter", 1).sizeDelta.x;
            World.Step(120);

            // The first frame's width must fall strictly inside the range, so the meter grows
            // gradually; after 120 more steps it must settle at 105 within 0.5.
            Assert.InRange(first, 1f, 104f);
            Assert.Equal(105f, World.Find("Meter", 1).sizeDelta.x, 0.5f);
            Assert.NotEqual(Color.clear, World.Find("Meter", 1).GetComponent<UnityEngine.UI.Image>().color);
        }

        [Fact]
        public void DraggingTheTrack_SetsTheFactor_ThePercent_AndThePlaybackVolume()
        {
            World.Start();
            var voice = World.Voice(World.Players[1]);
            World.Step();
            Assert.Equal("100%", World.Label("Percent", 1));

            Vector2 middle = World.Center(World.Find("TrackHit", 1));
            // The drag ends 52.5 right of the track centre, and the test expects that position to
            // read as 150%.
            World.Press(middle + new Vector2(-105f, 0f), middle + new Vector2(52.5f, 30f));

            Assert.Equal("150%", World.Label("Percent", 1));
            Assert.Equal(1.5f, voice.volume, 0.001f);
            // The factor for Players[1] is checked under id 2.
            Assert.Equal(1.5f, NativeVoice.FactorFor(2), 0.001f);
        }

        [Fact]
        public void Slider_IsOnlyForRemoteVoices_AndFactorsDefaultTo1_UntilCleared()
        {
            World.Start();
            World.Voice(World.Players[0]);
            World.Voice(World.Players[1]);
            World.Step();
            // Only index 1 gets a slider; index 0 has a voice but no slider, and index 2 has no
            // voice at all.
            Assert.Null(World.Find("Percent", 0));
            Assert.NotNull(World.Find("Percent", 1));
            Assert.Null(World.Find("Percent", 2));
            Assert.Equal(1f, NativeVoice.FactorFor(3));

            NativeVoice.SetFactor(2, null, 0.5f);
            VoiceRegistry.Clear();
            // Clear removes the voice and resets the 0.5 factor back to the default of 1.
            Assert.False(NativeVoice.HasVoice(2));
            Assert.Equal(1f, NativeVoice.FactorFor(2));
        }
    }
}
