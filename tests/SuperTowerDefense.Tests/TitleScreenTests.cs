using Xunit;

namespace SuperTowerDefense.Tests
{
    public class TitleScreenTests
    {
        [Fact]
        public void StartUpShowsTheTitleScreen()
        {
            using (Game game = new Game())
            {
                game.Start();
                string screen = game.Do("wait 1500", "show");
                Assert.Contains("button startGame: Start Game", screen);
                Assert.Contains("userLogin: Guest", screen);
            }
        }
    }
}
