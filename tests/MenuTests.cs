using Xunit;

namespace ForsakenRunes.Tests
{
    public class MenuTests
    {
        const string Title = "CHOISIS TON PERSONNAGE";

        [Fact]
        public void FirstFrameOpensTheMenuAndFreezesThePlayer()
        {
            var (frames, status) = Start.Run("\n3 left\nrespawn\n\n");
            foreach (string name in new[] { "NOELLE", "MADELINE", "RALSEI", "SUSIE", "KRIS", "BERDLY" })
                Assert.Contains("\"" + name + "\"", frames[1]);
            // Held left moves the choice, not the frozen player.
            Assert.Contains("player sprite facing Right", frames[1]);
            Assert.Contains("Character selection menu active.", status);
            // A reload in the same session before a choice opens the menu again for the new player.
            Assert.Contains(Title, frames[3]);
        }

        [Fact]
        public void ChoiceWrapsCommitsTypesTheQuoteAndHandsControlBack()
        {
            // The 20-frame waits let the 0.22 s repeat pass between moves.
            var (frames, status) = Start.Run("\nleft\n20\nright\n20\nright\n20\njump\n\njump\n\njump\n5 left\n");
            Assert.Equal("BERDLY", Start.Chosen(frames[1]));
            Assert.Equal("NOELLE", Start.Chosen(frames[3]));
            Assert.Equal("MADELINE", Start.Chosen(frames[5]));
            Assert.Contains("Selected character: Madeline", status);
            // One frame of typing shows the first letter; a press shows the rest.
            Assert.Contains("text \"* U\" at 960,768 scale 1.92", frames[8]);
            Assert.Contains("text \"* Je peux le faire, un pas apres l'autre.\"", frames[9]);
            Assert.Contains("Character quote displayed for MADELINE.", status);
            // After the release, the press dismisses the quote and the player runs again.
            Assert.Contains("Character quote dismissed by player.", status);
            Assert.DoesNotContain("text", frames[12]);
            // MADELINE keeps the player's own sprite.
            Assert.DoesNotContain("forsakenrunes/", frames[12]);
            Assert.Contains("player sprite facing Left", frames[12]);
        }

        [Fact]
        public void RestartAsksAgainWhileRespawnKeepsTheChoice()
        {
            var (frames, status) = Start.Run("\njump\n\njump\n\njump\n2 respawn\n2 restart\n");
            Assert.DoesNotContain(Title, frames[6]);
            Assert.Contains(Title, frames[7]);
            Assert.Equal(2, status.Split("Character selection mini-interface requested").Length - 1);
        }
    }
}
