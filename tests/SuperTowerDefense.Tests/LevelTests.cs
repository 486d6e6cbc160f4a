using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace SuperTowerDefense.Tests
{
    public class LevelTests
    {
        private static readonly (string Name, int Cost)[] Items =
        {
            ("Machine Gun", 150), ("Cannon", 300), ("Missile Turret", 1100), ("Big Cannon", 1500), ("Laser Cannon", 950), ("Anti-Air Cannon", 550),
            ("Plasma Cannon", 1700), ("Flame Thrower", 1900), ("Heavy Flakker", 1200), ("Bomb", 500), ("E.M.P", 500), ("Nuke", 1000),
        };

        /// <summary>The units on the map in the last show: type and top-left corner.</summary>
        internal static List<(string Type, double X, double Y, double Hp)> Units(string screen)
        {
            return Regex.Matches(screen, @"^unit (\w+) at (-?[\d.]+),(-?[\d.]+) hp ([\d.]+)", RegexOptions.Multiline)
                .Select(m => (m.Groups[1].Value, double.Parse(m.Groups[2].Value), double.Parse(m.Groups[3].Value), double.Parse(m.Groups[4].Value))).ToList();
        }

        [Fact]
        public void EachMapLoadsThenShowsTheMapAndTheHud()
        {
            using (Game game = new Game())
            {
                game.Start();
                game.UnlockBonusMaps();
                game.Do("wait 300");
                for (int n = 1; n <= 10; n++)
                {
                    XElement map = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "levels", n + ".xml")).Root;
                    int money = (int)map.Attribute("StartMoney"), firstDelay = (int)map.Element("Wave").Attribute("Delay");
                    game.StartMap(n);
                    Assert.Contains("text: Loading, please wait...\nprogress: ", game.Show());

                    string screen = game.Do("wait 200", "show");
                    Assert.DoesNotContain("Loading", screen);
                    Assert.Contains("ElementCredits: $" + money + "\nElementScore: 00000000", screen);
                    double countdown = double.Parse(Regex.Match(screen, @"ElementWaveFutureCountdown: (\d+\.\d\d)s\nElementWaveNo: 0\n").Groups[1].Value);
                    Assert.InRange(countdown, firstDelay / 2 / 30.0 - 0.5, firstDelay / 2 / 30.0);
                    foreach (var item in Items) Assert.Contains("text: " + item.Name + (item.Cost > money ? " (opacity 0.5)" : "") + "\n", screen);
                    Assert.Equal(6, Game.Items(game.Page, "ElementWaveFuture.Children").Count());
                    Assert.Equal(500, Game.Items(game.Get("_level.LocalEnemy"), "Waves").Count());

                    var home = Units(screen).Single(u => u.Type == "HumanPlayer");
                    Assert.Contains("helpBubbleText: Welcome Commander, this is your base.", screen);
                    double left = (double)game.Get("helpBubble.Margin.Left"), top = (double)game.Get("helpBubble.Margin.Top");
                    Assert.Equal(n == 1 || n == 2 || n == 8 ? home.X - 316 : home.X + 50, left);
                    Assert.Equal(home.Y + 2, top);
                    Assert.InRange(left, 0, 670 - 320);

                    game.Do("wait 500", "click ElementGameMenuButton", "click quitGame", "wait 1000");
                }
            }
        }

        [Fact]
        public void WavesComeFromTheEntranceGroundUnitsAlongThePathAirUnitsStraight()
        {
            using (Game game = new Game())
            {
                game.Start();
                game.StartMap(1);
                // The second unit of the first wave follows after its own delay of 2 ticks, not the first unit's 30.
                Game.Set(Game.Items(Game.Items(game.Page, "_level._localEnemy.Waves").First(), "Units").ElementAt(1), "Delay", 2);
                string screen = game.Do("wait 300", "click ElementSendWaveButton", "wait 100", "show");
                Assert.Contains("ElementWaveNo: 1\nbutton ElementSendWaveButton: Send Wave (disabled)\n", screen);
                Assert.Contains(Units(screen), u => u.Type == "Bike1" && u.X < -30 && u.Y == 192);
                Assert.Equal(2, Units(game.Do("wait 100", "show")).Count(u => u.Type == "Bike1"));

                // Map 1 has a wall in column 12, rows 5 to 8, between the entrance (0,7) and the base.
                bool InWall(double x, double y) => x + 16 >= 352 && x + 16 < 384 && y + 16 >= 128 && y + 16 < 256;
                List<(double X, double Y)> glider = new List<(double, double)>();
                object firstIcon = Game.Items(game.Page, "ElementWaveFuture.Children").ElementAt(1);
                Assert.Equal(0.0, Game.Get(firstIcon, "CanvasLeft"));
                for (int frame = 0; frame < 3000 && !screen.Contains("REACHED"); frame++)
                {
                    if (frame % 100 == 0) game.Do("click ElementSendWaveButton");
                    screen = game.Do("wait 34", "show");
                    List<(string Type, double X, double Y, double Hp)> units = Units(screen);
                    Assert.DoesNotContain(units, u => u.Type != "Glider" && InWall(u.X, u.Y));
                    glider.AddRange(units.Where(u => u.Type == "Glider").Take(1).Select(u => (u.X, u.Y)));
                }
                Assert.Contains(glider, g => InWall(g.X, g.Y));
                var (a, b, c) = (glider[5], glider[glider.Count / 2], glider[glider.Count - 5]);
                Assert.Equal((b.Y - a.Y) / (b.X - a.X), (c.Y - a.Y) / (c.X - a.X), 2);
                Assert.True(int.Parse(Regex.Match(screen, @"ElementWaveNo: (\d+)").Groups[1].Value) >= 4);
                Assert.True((double)Game.Get(firstIcon, "CanvasLeft") < 0);
            }
        }

        [Fact]
        public void EnemiesAtTheBaseDamageItUntilTheGameIsOver()
        {
            using (Game game = new Game())
            {
                game.Start();
                game.StartMap(1);
                string screen = game.Do("wait 300", "show");
                double health = 1;
                while (Units(screen).Any(u => u.Type == "HumanPlayer"))
                {
                    double now = Units(screen).Single(u => u.Type == "HumanPlayer").Hp;
                    Assert.True(now <= health);
                    health = now;
                    screen = game.Do("click ElementSendWaveButton", "wait 1000", "show");
                }
                Assert.True(health < 1);
                Assert.DoesNotContain("REACHED", screen);
                screen = game.Do("wait 5000", "show");
                Assert.Contains("Level blurred", screen);
                Assert.Matches(@"gameOver\ngameoverLogo\nyourWaveNo: YOU REACHED WAVE \d\nbutton gameoverButton: Continue", screen);
            }
        }

        [Fact]
        public void KillingTheLastWavesLastEnemyWinsTheGame()
        {
            using (Game game = new Game())
            {
                game.Start();
                game.StartMap(1);
                game.Do("wait 300");
                // Setup: the CPU player moves on to the last unit of the last of its 100 + 8 x 50 waves.
                object cpu = game.Get("_level.LocalEnemy");
                List<object> waves = Game.Items(cpu, "Waves").ToList();
                Assert.Equal(500, waves.Count);
                Game.Set(cpu, "WaveNo", 499);
                Game.Set(cpu, "UnitNo", Game.Items(waves[499], "Units").Count() - 1);

                string screen = game.Do("click ElementSendWaveButton", "wait 100", "show");
                var bike = Units(screen).Single(u => u.Type == "Bike1");
                Assert.Equal(9, bike.Hp);
                game.Drop(11, bike.X + 16, bike.Y + 16);
                screen = game.Do("wait 1000", "show");
                Assert.DoesNotContain(Units(screen), u => u.Type == "Bike1");
                Assert.InRange(int.Parse(Regex.Match(screen, @"ElementScore: (\d+)").Groups[1].Value), 900, 1000);
                screen = game.Do("wait 5000", "show");
                Assert.Contains("yourWaveNo: CONGRATULATIONS LEVEL 500!!!\nyourWaveNo2: YOU COMPLETED SUPER TOWER DEFENSE 2!!!\n", screen);
                Assert.Contains("unit HumanPlayer", screen);
            }
        }

        [Fact]
        public void EachMapsAmbienceRunsEveryFrame()
        {
            using (Game game = new Game())
            {
                game.Start();
                game.UnlockBonusMaps();
                game.Do("wait 300");
                foreach (int n in new[] { 1, 5, 8, 10 })
                {
                    game.StartMap(n);
                    game.Do("wait 200");
                    object map = game.Get("_level._levelUC");
                    object particle = n == 1 ? null : Game.Items(map, "flakes.Children").First();
                    Func<double> state = n == 1 ? () => (double)Game.Get(map, "ElementRiver1.X")
                        : n == 8 ? () => (double)Game.Get(particle, "CanvasLeft")
                        : () => (double)Game.Get(particle, "RenderTransform.ScaleX");
                    double before = state();
                    Assert.DoesNotContain("eval:", game.Do("wait 1000"));
                    Assert.NotEqual(before, state());
                    game.Do("click ElementGameMenuButton", "click quitGame", "wait 1000");
                }
            }
        }
    }
}
