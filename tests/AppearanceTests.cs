using System.Text.RegularExpressions;
using Xunit;

namespace ForsakenRunes.Tests
{
    public class AppearanceTests
    {
        // The frame that a cycle of four at this rate shows in the printed frame, the level's time
        // being that many steps of 1/60 s.
        static string Cycle(string frame, string frames, float perSecond)
        {
            float time = 0f;
            for (int i = int.Parse(Regex.Match(frame, "^frame (\\d+)").Groups[1].Value); i > 0; i--)
                time += 1f / 60f;
            return "forsakenrunes/" + frames + (int)(time * perSecond) % 4 + " 32x64 at ";
        }

        [Fact]
        public void ChosenCharacterIsDrawnByFacingCycleScaleAndFoot()
        {
            // Noelle stands on frame 0, runs at 8 frames a second and flies at 12, her bottom edge on
            // the player's position: 120 - 64 * 0.6 / 2.
            var (frames, _) = Start.Run(Start.Choose(0) + "\n" + Start.Repeat("left\n", 20) + Start.Repeat("right jump\n", 20));
            Assert.Contains("forsakenrunes/NoelleRight0 32x64 at 160,100.8 scale 0.6 color 255,255,255,255", frames[6]);
            Assert.DoesNotContain("player ", frames[6]);
            for (int i = 7; i < 27; i++)
                Assert.Contains(Cycle(frames[i], "NoelleLeft", 8f) + "160,100.8 scale 0.6", frames[i]);
            for (int i = 27; i < 47; i++)
                Assert.Contains(Cycle(frames[i], "NoelleRight", 12f), frames[i]);

            // Ralsei flies with his own jump frames at 10 a second, at his own scale.
            (frames, _) = Start.Run(Start.Choose(2) + Start.Repeat("jump\n", 20));
            for (int i = 10; i < 30; i++)
                Assert.Contains(Cycle(frames[i], "RalseiJump", 10f) + "160,99.2 scale 0.65", frames[i]);

            // Kris stands one source pixel lower: 120 - 64 * 0.75 / 2 + 0.75.
            (frames, _) = Start.Run(Start.Choose(4) + "\n");
            Assert.Contains("forsakenrunes/KrisRight0 32x64 at 160,96.75 scale 0.75", frames[14]);
        }

        [Fact]
        public void LightingDarknessTintsTheSprite()
        {
            // Half darkness with a black base colour keeps half the light: 255 * Lerp(1, 0, 0.5).
            var (frames, _) = Start.Run(Start.Choose(0) + "\n", "0.5");
            Assert.Contains("forsakenrunes/NoelleRight0 32x64 at 160,100.8 scale 0.6 color 127,127,127,255", frames[6]);
        }

        [Fact]
        public void DeathShowsTheHeartThenItsBreakThenFadingShards()
        {
            var (frames, _) = Start.Run(Start.Choose(0) + "die\n20\n10\n10\n10\n");
            Assert.Contains("forsakenrunes/heart0 16x16 at 160,120 scale 2 color 255,255,255,255", frames[6]);
            Assert.DoesNotContain("Noelle", frames[6]);
            Assert.Contains("forsakenrunes/heartbreak 16x16 at 160,120 scale 2 color", frames[7]);
            Assert.Contains("forsakenrunes/shards0 16x16 at 160,120 scale 2.03 color 241,241,241,241", frames[8]);
            Assert.Contains("forsakenrunes/shards2 16x16 at 160,120 scale 2.37 color 108,108,108,108", frames[9]);
            // Fifty frames after the death, past 0.82 s, nothing is drawn.
            Assert.Equal("frame 57:", frames[10]);
        }

        [Fact]
        public void QuoteLettersPlayTheChosenVoice()
        {
            var (_, status) = Start.Run(Start.Choose(2));
            Assert.Contains("Voice sample playback requested for Ralsei; audio engine accepted: True.", status);
        }

        [Fact]
        public void MenuShowsEachCharactersPreview()
        {
            // The HUD draws in 1920x1080 screen space, six times the 320x180 game view.
            var (frames, _) = Start.Run("\n\n");
            Assert.Contains("rect 1860x672 at 30,210 scale 1", frames[1]);
            foreach (var (name, x) in new[] { ("Noelle", 240), ("Ralsei", 816), ("Susie", 1104), ("Kris", 1392), ("Berdly", 1680) })
                Assert.Contains("forsakenrunes/" + name + "Left0 32x64 at " + x + ",558 scale 1.86", frames[1]);
            // Madeline has no preview: her initial stands in its place.
            Assert.Contains("text \"M\" at 528,516", frames[1]);
        }

        [Fact]
        public void UnloadGivesThePlayerBackItsOwnSpriteAndHair()
        {
            var (frames, _) = Start.Run(Start.Choose(0) + "\n");
            Assert.Contains("NoelleRight0", frames[6]);
            Assert.Equal("after Unload():", frames[7].Split('\n')[0]);
            Assert.Contains("player sprite facing Right", frames[7]);
            Assert.Contains("player hair", frames[7]);
            Assert.DoesNotContain("forsakenrunes/", frames[7]);
        }

        [Fact]
        public void MissingTextureKeepsTheOwnSpriteAndMissingSoundSilencesOnlyItsCharacter()
        {
            var (frames, status) = Start.Run(Start.Choose(0) + "\n", "", Start.FolderWithout("KrisLeft2.png"));
            Assert.Contains("player sprite facing Right", frames[6]);
            Assert.DoesNotContain("forsakenrunes/", frames[6]);
            Assert.Matches("Sprite loading error: System.IO.FileNotFoundException - .*KrisLeft2.png", status);

            string folder = Start.FolderWithout("snd_txtnoe.wav");
            (frames, status) = Start.Run(Start.Choose(0) + "\n", "", folder);
            Assert.Contains("forsakenrunes/NoelleRight0", frames[6]);
            Assert.DoesNotContain("Voice sample playback", status);
            (_, status) = Start.Run(Start.Choose(2), "", folder);
            Assert.Contains("Voice sample playback requested for Ralsei; audio engine accepted: True.", status);
        }
    }
}
