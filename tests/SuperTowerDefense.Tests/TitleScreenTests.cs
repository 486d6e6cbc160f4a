using System.IO;
using System.Linq;
using Xunit;

namespace SuperTowerDefense.Tests
{
    public class TitleScreenTests
    {
        [Fact]
        public void StartUpShowsTheTitleScreenFadesTheLogoInAndDropsTheRocks()
        {
            using (Game game = new Game())
            {
                game.Start();
                string screen = game.Show();
                Assert.Contains("button startGame: Start Game", screen);
                Assert.Contains("button moreGames: More Games", screen);
                Assert.Contains("userLogin: Guest", screen);
                Assert.Contains("version: Version 1.0.0.0", screen);
                Assert.DoesNotContain("LogoTopImage", screen);
                Assert.Contains("LogoTopImage (opacity 0.", game.Do("wait 500", "show"));
                Assert.Contains("LogoTopImage\n", game.Do("wait 700", "show"));
                object rocks = game.Get("RockFalls.Children");
                Assert.Equal(30, (int)Game.Get(rocks, "Count"));
                game.Do("wait 200");
                Assert.Contains("InstanceID,System.String,", File.ReadAllText(Path.Combine(game.Root, "storage", "settings.txt")));

                game.Start("un=bob");
                Assert.Contains("userLogin: bob", game.Show());
            }
        }

        [Fact]
        public void TheHighscoreTableComesFromTheSite()
        {
            using (Game game = new Game())
            {
                game.Start();
                string empty = game.Do("wait 1500", "show");
                Assert.Contains("text: Rank", empty);
                Assert.DoesNotContain("text: 1\n", empty);

                game.PostScore("ann", 1234, 2);
                game.PostScore("bob", 98765, 7);
                game.Start();
                string[] table = game.Do("wait 1500", "show").Split('\n').SkipWhile(l => l != "text: Score").Where(l => l.StartsWith("text: ")).ToArray();
                Assert.Equal(new[] { "text: 1", "text: bob", "text: Locked", "text: 00098765", "text: 2", "text: ann", "text: Rocky", "text: 00001234" }, table.Skip(1));
            }
        }

        [Fact]
        public void MoreGamesSendsTheBrowserToTheGamesPage()
        {
            using (Game game = new Game())
            {
                game.Start();
                Assert.Equal("navigate: http://www.games.example/games.aspx\n", game.Do("click moreGames"));
            }
        }

        [Fact]
        public void TheStartDialogMovesThroughTheTenMaps()
        {
            using (Game game = new Game())
            {
                game.Start();
                string dialog = game.Do("wait 1000", "click startGame", "show");
                Assert.Contains("dialog startGameDialog\nMapPreviewName: Three Bridges", dialog);
                Assert.Contains("MapPreviewName: Three Bridges", game.Do("down MapPreviewLeft 5 5", "wait 500", "show"));
                string[] names = Enumerable.Range(0, 10).Select(i => game.Do("down MapPreviewRight 5 5", "wait 500", "show").Split('\n').First(l => l.StartsWith("MapPreviewName"))).ToArray();
                Assert.Equal(new[] { "Rocky", "Dunes", "Stone Cloud", "Lunar Exploration", "Locked", "Locked", "Locked", "Locked", "Locked", "Locked" }, names.Select(n => n.Substring(16)));
                Assert.Equal(-9 * 161.0, (double)Game.Get(game.Get("MapPreview"), "CanvasLeft"));
                for (int i = 0; i < 5; i++) game.Do("down MapPreviewLeft 5 5", "wait 400");
                Assert.Contains("MapPreviewName: Lunar Exploration", game.Show());

                Assert.Contains("MapPreviewRight fill #FFFFFF00", game.Do("enter MapPreviewRight", "show"));
                Assert.Contains("MapPreviewRight fill #FFFFFFFF", game.Do("leave MapPreviewRight", "show"));

                string screen = game.Do("down MapPreviewRight 5 5", "wait 400", "click startGameDialog/ok", "wait 1000", "show");
                Assert.Contains("button startGame: Start Game", screen);
                Assert.DoesNotContain("unit HumanPlayer", screen);
            }
        }

        [Fact]
        public void AnErrorInAHandlerIsReportedToThePageAndTheGameGoesOn()
        {
            using (Game game = new Game())
            {
                game.Start();
                string report = game.Do("wait 500", "click ElementSendWaveButton");
                Assert.StartsWith("eval: throw new Error(\"Unhandled Error in Silverlight Application Object reference not set", report);
                Assert.Contains("MainPage.ElementSendWaveButton_Click", report);
                Assert.Contains("dialog startGameDialog", game.Do("wait 500", "click startGame", "show"));
            }
        }
    }
}
