/*
 * Drives the game through the Game harness: scripted input strings such as "down", "move",
 * "click", "key" and "wait" go to Do, and the text it returns or that "show" prints is checked
 * line by line. Internal state of the running level is read and set through Game.Items, Get, Set
 * and Call. Most tests begin with OnMap1. LevelTests.Units turns a screen into unit tuples of
 * type, position and health. Grid cells here are 1-based columns and rows 32 pixels wide, so the
 * top-left of cell (c,r) is ((c-1)*32,(r-1)*32). Some tests also read the files under game.Root
 * that the site and the game write: site/scores.txt, site/plays.txt and storage/settings.txt.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SuperTowerDefense.Tests
{
    public class ActionTests
    {
        /// <summary>Map 1 started and loaded: $2000, base at cells 17-18 x 6-7, enemies enter at cell (0,7).</summary>
        private static Game OnMap1(params string[] initParams)
        {
            Game game = new Game();
            game.Start(initParams);
            game.StartMap(1);
            // The half-second wait is what the summary calls loaded. Tests that restart a map
            // later repeat the same StartMap and wait pair.
            game.Do("wait 500");
            return game;
        }

        /// <summary>Sends the waves without defending until the game-over screen shows; returns it.</summary>
        internal static string Lose(Game game)
        {
            string screen = "";
            // Each pass sends the next wave and advances one second. After 300 passes the loop
            // stops even without the game-over text, and the last screen is returned, so callers
            // that need game over must check for it themselves.
            for (int second = 0; second < 300 && !screen.Contains("YOU REACHED WAVE"); second++) screen = game.Do("click ElementSendWaveButton", "wait 1000", "show");
            return screen;
        }

        private static string Line(string screen, string start)
        {
            // Returns null when no line starts with the prefix, which lets Assert.Null check that
            // an element is absent. Matching is by prefix only, so "Rectangle" matches any marker
            // colour.
            return screen.Split('\n').FirstOrDefault(l => l.StartsWith(start));
        }

        [Fact]
        public void SelectingAnItemShowsItsStatsAndAMarkerThatFollowsTheMouse()
        {
            using (Game game = OnMap1())
            {
                // Build item 1 is the Cannon, as the names array in the next test also shows.
                // Selecting it fills the stats panel before the mouse reaches the map.
                string screen = game.Do("down ElementBuildItemsPanel/1 5 5", "show");
                Assert.Contains("ElementUnitName: Cannon\nElementUnitBuyStats\nElementTargetsLabel: Targets\nElementTargets: Ground\nElementDamageLabel: Damage\nElementDamage: 7\n"
                    + "ElementRangeLabel: Range\nElementRange: 160\nElementReloadLabel: Reload\nElementReload: 0.67s\nElementCostLabel: Cost\nElementCost: $300\n", screen);

                // 150/32 and 140/32 both floor to 4, so the marker snaps to the corner of cell
                // (5,5) at 128,128. The cannon preview is drawn at an offset from that corner.
                screen = game.Do("move GameRoot 150 140", "show");
                Assert.Contains("unit Cannon at 134,124 hp 1", screen);
                Assert.Contains("Rectangle at 128,128 fill #4000FF00", screen);
                // 370,170 snaps to 352,160 in the same way, and there the marker is red instead of
                // green.
                Assert.Contains("Rectangle at 352,160 fill #40FF0000", game.Do("move GameRoot 370 170", "show"));
                screen = game.Do("move GameRoot 530 170", "show");
                Assert.Null(Line(screen, "Rectangle"));
                Assert.Null(Line(screen, "unit Cannon"));
                // $299 is one short of the $300 cost, so the same cell that was green now shows
                // the red marker.
                game.SetMoney(299);
                Assert.Contains("Rectangle at 128,128 fill #40FF0000", game.Do("move GameRoot 150 140", "show"));
                Assert.Null(Line(game.Do("leave GameRoot", "show"), "Rectangle"));

                game.SetMoney(1000);
                // Pressing the selected item again clears the selection. After that, neither the
                // stats nor a preview appear, even with the mouse over the map.
                screen = game.Do("down ElementBuildItemsPanel/1 5 5", "move GameRoot 150 140", "show");
                Assert.Null(Line(screen, "ElementUnitName"));
                Assert.Null(Line(screen, "unit Cannon"));
            }
        }

        [Fact]
        public void EachTowerStandsOnItsCellBlocksThePathAndKillsEnemiesOfItsKind()
        {
            // Indexes match the build panel items 0 to 8, and costs is aligned with names.
            string[] names = { "MachineGun", "Cannon", "MissileTurret", "BigCannon", "LaserCannon", "AntiAir", "PlasmaCannon", "FlameThrower", "HeavyFlakker" };
            int[] costs = { 150, 300, 1100, 1500, 950, 550, 1700, 1900, 1200 };
            using (Game game = new Game())
            {
                game.Start();
                for (int item = 0; item < 9; item++)
                {
                    // Air towers must not kill before wave 4 (see the check in the loop below) and
                    // must reach 720 points instead of 500.
                    bool air = names[item] == "AntiAir" || names[item] == "HeavyFlakker";
                    game.StartMap(1);
                    game.Do("wait 500");
                    game.SetMoney(10000);
                    game.Do("down ElementBuildItemsPanel/" + item + " 5 5");
                    (int Column, int Row)[] cells = { (4, 6), (6, 9), (8, 6) };
                    foreach (var (column, row) in cells) game.Click(column, row);
                    string screen = game.Do("down ElementBuildItemsPanel/" + item + " 5 5", "show");
                    // Three towers are bought, e.g. MachineGun leaves 10000 - 3*150 = $9850.
                    Assert.Contains("ElementCredits: $" + (10000 - 3 * costs[item]), screen);
                    // Cell (4,6) puts the tower's top-left at 96,160.
                    foreach (var (column, row) in cells) Assert.Contains("unit " + names[item] + " at " + (column - 1) * 32 + "," + (row - 1) * 32 + " hp 1\n", screen);

                    int kills = 0;
                    for (int second = 0; kills == 0 && second < 120; second++)
                    {
                        screen = game.Do("click ElementSendWaveButton", "wait 1000", "show");
                        // A unit's centre (X+16, Y+16) is turned into a 1-based cell. An enemy at
                        // 100,150 gives (116/32+1, 166/32+1) = (4,6), a tower cell, and would fail
                        // here.
                        Assert.DoesNotContain(LevelTests.Units(screen), u => u.Type != names[item] && cells.Contains(((int)(u.X + 16) / 32 + 1, (int)(u.Y + 16) / 32 + 1)));
                        kills = Game.Items(game.Page, "_level._units").Sum(t => (int)Game.Get(t, "Kills"));
                        // Substring(15) skips "ElementWaveNo: ". Likewise, 14 skips "ElementScore:
                        // " and 17 skips "ElementCredits: $".
                        Assert.True(kills == 0 || !air || int.Parse(Line(screen, "ElementWaveNo").Substring(15)) >= 4, names[item] + " killed before the first air wave");
                    }
                    Assert.True(kills > 0, names[item] + " killed nothing");
                    Assert.True(int.Parse(Line(screen, "ElementScore").Substring(14)) >= (air ? 720 : 500));
                    // Credits above what was left after building show that the run earned money.
                    Assert.True(int.Parse(Line(screen, "ElementCredits").Substring(17)) > 10000 - 3 * costs[item]);
                    // The game quits to the title so the next item's StartMap starts from a fresh
                    // map 1.
                    game.Do("wait 1000", "click ElementGameMenuButton", "click quitGame", "wait 1000");
                }
            }
        }

        [Fact]
        public void BombEmpAndNukeGoOffWhereClicked()
        {
            using (Game game = OnMap1())
            {
                game.SetMoney(2000);
                // The wave and the wait put a Bike1 on the map to aim at.
                game.Do("click ElementSendWaveButton", "wait 2000");
                // Aims at the first Bike1's centre and returns what Drop printed followed by the
                // screen.
                string Drop(int item)
                {
                    var bike = LevelTests.Units(game.Show()).First(u => u.Type == "Bike1");
                    return game.Drop(item, bike.X + 16, bike.Y + 16) + game.Show();
                }

                // Item 10 costs $500 (2000 to 1500). The enemy it hits gets EmpTicks and a speed
                // factor of 0.25.
                Assert.Contains("ElementCredits: $1500", Drop(10));
                game.Do("wait 200");
                object slowed = Game.Items(game.Page, "_level._enemyUnits").First(u => (int)Game.Get(u, "EmpTicks") > 0);
                Assert.Equal(0.25, Game.Get(slowed, "SpeedMod"));

                int Score() => int.Parse(Line(game.Show(), "ElementScore").Substring(14));
                // The score is still 0 before the bomb, so the score checked after item 9 comes
                // from the bomb's kills.
                Assert.Equal(0, Score());
                Assert.Contains("ElementCredits: $1000", Drop(9));
                game.Do("wait 1000");
                // Credits are read again because kills since the drop may have added money, and
                // item 11 is then expected to take exactly $1000 off.
                int score = Score(), credits = int.Parse(Line(game.Show(), "ElementCredits").Substring(17));
                Assert.True(score > 0);
                Assert.Contains("ElementCredits: $" + (credits - 1000), Drop(11));
                game.Do("wait 1000");
                Assert.True(Score() > score);

                game.SetMoney(1000);
                // The nuke stays picked, so a second click drops another; its shock wave is the first one reused.
                game.Do("move GameRoot 100 200", "down GameRoot 100 200");
                // Single fails if a second NukeShockWave object exists, which is how the reuse is
                // checked.
                object wave = Game.Items(game.Page, "_level._objects.Children").Single(b => b.GetType().Name == "NukeShockWave");
                Assert.Equal(3.5, Game.Get(wave, "ScaleTransform.ScaleX"));
            }
        }

        [Fact]
        public void ClickingATowerSelectsItAndClickingAgainOrElsewhereClearsIt()
        {
            using (Game game = OnMap1())
            {
                game.Do("down ElementBuildItemsPanel/0 5 5");
                // Cell (5,5) spans pixels 128 to 159, so 144,144 is its middle.
                game.Click(5, 5);
                string screen = game.Do("move GameRoot 144 144", "down GameRoot 144 144", "show");
                Assert.Contains("ElementUnitName: Machine Gun\nbutton ElementSellButton: Sell $93\nElementUnitViewStats\nElementViewHealthLabel: Health\nElementViewHealth: 100/100\n"
                    + "ElementViewLevelLabel: Level\nElementViewLevel: 1\nElementViewKillsLabel: Kills\nElementViewKills: 0\nElementViewReloadLabel: Reload\nElementViewReload: 0.23s\n"
                    + "button ElementUpgradeButton: Upgrade $112\nbutton ElementRepairButton: Repair $75 (disabled)\n", screen);
                // The build item is still selected, yet the click at the tower selected it and no
                // build preview is shown.
                Assert.Null(Line(screen, "unit MachineGun at 134"));
                // The second press on the tower clears the selection, and the third press selects
                // it again.
                Assert.Null(Line(game.Do("down GameRoot 144 144", "show"), "ElementUnitViewStats"));
                Assert.NotNull(Line(game.Do("down GameRoot 144 144", "show"), "ElementUnitViewStats"));
                // A click on another cell clears the selection.
                Assert.Null(Line(game.Click(8, 10) + game.Show(), "ElementUnitViewStats"));
            }
        }

        [Fact]
        public void UpgradeRepairAndSellTheSelectedTower()
        {
            using (Game game = OnMap1())
            {
                // Walling the base in makes the enemies ram the towers in their way.
                game.SetMoney(5000);
                game.Do("down ElementBuildItemsPanel/0 5 5");
                // These eight cells surround the base cells 17-18 x 6-7 given in OnMap1's summary.
                foreach (var (wallColumn, wallRow) in new[] { (17, 5), (18, 5), (16, 6), (19, 6), (16, 7), (19, 7), (17, 8), (18, 8) }) game.Click(wallColumn, wallRow);
                // Deselects the build item so later clicks select towers instead of building.
                game.Do("down ElementBuildItemsPanel/0 5 5");
                (string Type, double X, double Y, double Hp) hurt = default;
                for (int second = 0; hurt.Type == null && second < 60; second++)
                {
                    // Stops at the first machine gun whose health has dropped below full. Sixty
                    // waves are the limit.
                    hurt = LevelTests.Units(game.Do("click ElementSendWaveButton", "wait 1000", "show")).FirstOrDefault(u => u.Type == "MachineGun" && u.Hp < 1);
                }
                Assert.NotNull(hurt.Type);
                // Towers sit on cell corners, so no +16 is added before converting to a cell.
                int column = (int)hurt.X / 32 + 1, row = (int)hurt.Y / 32 + 1;
                // $74 is one short of the $75 repair, so both buttons are disabled.
                game.SetMoney(74);
                string screen = game.Click(column, row) + game.Show();
                Assert.Contains("button ElementUpgradeButton: Upgrade $112 (disabled)\nbutton ElementRepairButton: Repair $75 (disabled)\n", screen);

                game.SetMoney(1000);
                screen = game.Click(column, row) + game.Click(column, row) + game.Show();
                Assert.Contains("button ElementUpgradeButton: Upgrade $112\nbutton ElementRepairButton: Repair $75\n", screen);
                screen = game.Do("click ElementRepairButton", "show");
                // 1000 - 75 = 925.
                Assert.Contains("ElementCredits: $925", screen);
                Assert.Contains("ElementViewHealth: 100/100", screen);
                Assert.Contains("button ElementRepairButton: Repair $75 (disabled)", screen);

                screen = game.Do("click ElementUpgradeButton", "show");
                // 925 - 112 = 813, and health doubles from 100 to 200 at level 2.
                Assert.Contains("ElementCredits: $813", screen);
                Assert.Contains("ElementViewHealth: 200/200\nElementViewLevelLabel: Level\nElementViewLevel: 2\n", screen);
                game.SetMoney(10000);
                // Ten upgrades from level 2 would pass 10, yet the level stops at 10 and the
                // button is disabled even with $10000, so 10 is the cap.
                screen = game.Do(Enumerable.Repeat("click ElementUpgradeButton", 10).Append("show").ToArray());
                Assert.Contains("ElementViewLevel: 10\n", screen);
                Assert.Contains("button ElementUpgradeButton: Upgrade $112 (disabled)", screen);

                game.SetMoney(74);
                screen = game.Do("click ElementSellButton", "show");
                // The sale adds $93 to $74.
                Assert.Contains("ElementCredits: $167", screen);
                Assert.Null(Line(screen, "ElementUnitViewStats"));
                Assert.DoesNotContain("unit MachineGun at " + hurt.X + "," + hurt.Y, screen);
                // After the sale, the path-finding map's cell reads Empty again.
                Assert.Equal("Empty", Game.Get(Game.Call(game.Get("_level.PathFindingMap"), "Get", column, row), "Type").ToString());
            }
        }

        [Fact]
        public void SellingTowersWhoseRocketsAreInFlightLetsTheGameGoOn()
        {
            using (Game game = OnMap1())
            {
                game.SetMoney(100000);
                (int Column, int Row)[] cells = { (4, 6), (6, 8), (8, 6), (10, 8) };
                string printed = game.Do("click ElementSendWaveButton");
                int sold = 0;
                for (int step = 0; sold < 20 && step < 600; step++)
                {
                    // Item 2 is the MissileTurret. Each step selects it, clicks the four cells and
                    // deselects it again.
                    game.Do("down ElementBuildItemsPanel/2 5 5");
                    foreach (var (column, row) in cells) printed += game.Click(column, row);
                    printed += game.Do("down ElementBuildItemsPanel/2 5 5", "click ElementSendWaveButton", "wait 100");
                    object tower = Game.Items(game.Page, "_level._objects.Children")
                        .Where(e => e.GetType().Name == "Rocket" && Game.Get(e, "Owner") != null).Select(e => Game.Get(e, "Owner.Owner")).FirstOrDefault(t => t != null);
                    if (tower == null) continue;
                    printed += game.Click((int)Game.Get(tower, "GridX"), (int)Game.Get(tower, "GridY")) + game.Do("click ElementSellButton");
                    sold++;
                }
                // Any printed output containing "throw", here or in the final second, fails the
                // test.
                Assert.DoesNotContain("throw", printed + game.Do("wait 1000"));
                Assert.Equal(20, sold);
                // Units still move after twenty sales, so the game kept running.
                Assert.NotEqual(LevelTests.Units(game.Show()), LevelTests.Units(game.Do("wait 500", "show")));
            }
        }

        [Fact]
        public void TheMenuPausesContinuesShowsHelpAndQuitsToTheTitle()
        {
            using (Game game = OnMap1())
            {
                game.Do("click ElementSendWaveButton", "wait 1000");
                string screen = game.Do("click ElementGameMenuButton", "show");
                Assert.Contains("dialog gameMenuDialog\nbutton continueGame: Continue\nbutton helpGame: Help\nbutton quitGame: Quit\n", screen);
                // Unchanged units across a second show that the menu paused the game.
                Assert.Equal(LevelTests.Units(screen), LevelTests.Units(game.Do("wait 1000", "show")));
                // Do reports an input it could not carry out with "cannot:" and the input, so this
                // shows the build panel is blocked while paused.
                Assert.Equal("cannot: down ElementBuildItemsPanel/0 5 5\n", game.Do("down ElementBuildItemsPanel/0 5 5"));

                screen = game.Do("click continueGame", "show");
                Assert.DoesNotContain("dialog", screen);
                Assert.NotEqual(LevelTests.Units(screen), LevelTests.Units(game.Do("wait 500", "show")));

                screen = game.Do("click ElementGameMenuButton", "click helpGame", "show");
                Assert.Contains("dialog helpDialog\ntext: Place units around your base to defend it from the incoming waves of enemies.\nbutton ok: OK\n", screen);
                Assert.Equal(LevelTests.Units(screen), LevelTests.Units(game.Do("wait 500", "show")));
                screen = game.Do("click helpDialog/ok", "show");
                Assert.DoesNotContain("dialog", screen);
                // Units move again once help is closed.
                Assert.NotEqual(LevelTests.Units(screen), LevelTests.Units(game.Do("wait 500", "show")));

                screen = game.Do("click ElementGameMenuButton", "click quitGame", "wait 1000", "show");
                Assert.Contains("button startGame: Start Game", screen);
                Assert.Contains("ElementFrontMusic: playing", screen);
                Assert.DoesNotContain("GameRoot", screen);
                // Key presses on the title screen print nothing.
                Assert.Equal("", game.Do("key down Space", "key up Space"));
                game.StartMap(1);
                screen = game.Do("wait 500", "show");
                // A restarted map 1 begins again at $2000, score 0 and wave 0, with no enemies
                // from the quit game.
                Assert.Contains("ElementCredits: $2000\nElementScore: 00000000", screen);
                Assert.Contains("ElementWaveNo: 0\n", screen);
                Assert.DoesNotContain(LevelTests.Units(screen), u => u.Type == "Bike1");
            }
        }

        [Fact]
        public void ClosingAHelpBubbleSkipsTheRest()
        {
            using (Game game = OnMap1())
            {
                Assert.Contains("helpBubbleText: Welcome Commander", game.Show());
                // After eight seconds the next help bubble has replaced the welcome.
                Assert.Contains("helpBubbleText: These are the units you can build", game.Do("wait 8000", "show"));
                // Closing the bubble ends the sequence, so no later bubble appears even ten
                // seconds on.
                game.Do("down helpClose 5 5");
                Assert.DoesNotContain("helpBubble", game.Do("wait 1000", "show"));
                Assert.DoesNotContain("helpBubble", game.Do("wait 10000", "show"));
            }
        }

        [Fact]
        public void AGuestsGameOverAsksToLoginAndAGoodScoreUnlocksTheNextMapForGood()
        {
            using (Game game = OnMap1())
            {
                Lose(game);
                string screen = game.Do("click gameoverButton", "show");
                Assert.Contains("dialog FinishPopup\ngameOverPopupMessage: Please login to save your scores, thanks for playing!\nbutton ok: OK\n", screen);
                screen = game.Do("click FinishPopup/ok", "wait 1000", "show");
                Assert.DoesNotContain("dialog", screen);
                Assert.Contains("button startGame: Start Game", screen);

                game.StartMap(1);
                game.Do("wait 500");
                // Setting the score directly lets Lose reach game over with 100,000 points, which
                // triggers the bonus.
                Game.Set(game.Page, "_level.LocalPlayer.Score", 100000);
                Lose(game);
                screen = game.Do("click gameoverButton", "click FinishPopup/ok", "show");
                Assert.Contains("dialog BonusPopup\nbonusPopupMessage: You scored more than 100,000 points, the new map 'Cornered' is now available to play!\n", screen);
                Assert.Contains("button startGame: Start Game", game.Do("click BonusPopup/ok", "wait 1000", "show"));

                game.StartMap(1);
                game.Do("wait 500");
                // The second time no bonus popup appears, since map 6 is already unlocked.
                Game.Set(game.Page, "_level.LocalPlayer.Score", 200000);
                Lose(game);
                Assert.DoesNotContain("BonusPopup", game.Do("click gameoverButton", "click FinishPopup/ok", "show"));

                game.StartMap(6);
                // Map 6 now starts, here with $2500.
                Assert.Contains("ElementCredits: $2500", game.Do("wait 500", "show"));

                // After the game restarts, map 6's preview shows an image while map 7 stays blank
                // with a question mark, so the unlock was kept.
                game.Start();
                screen = game.Do("wait 300", "click startGame", "show");
                Assert.Contains("level6Preview\nLayoutRoot\nimage\nlevel7Preview\nLayoutRoot\nblank\nquestion\n", screen);
                // Five presses to the right reach Cornered, and a sixth shows the locked map.
                for (int i = 1; i < 6; i++) screen = game.Do("down MapPreviewRight 5 5", "wait 400", "show");
                Assert.Contains("MapPreviewName: Cornered", screen);
                Assert.Contains("MapPreviewName: Locked", game.Do("down MapPreviewRight 5 5", "wait 400", "show"));
            }
        }

        [Fact]
        public void APlayersGameOverPostsTheScoreAndShowsIt()
        {
            // The "un=bob" init parameter makes the player bob instead of a guest.
            using (Game game = OnMap1("un=bob"))
            {
                Game.Set(game.Page, "_level.LocalPlayer.Score", 123456);
                Lose(game);
                // The short wait gives the score post time to reach the site.
                game.Do("wait 100");
                // The stored record is date, user, score and map, separated by tabs. Only its end
                // is compared, so the date is not checked.
                Assert.EndsWith("\tbob\t123456\t1", File.ReadAllText(Path.Combine(game.Root, "site", "scores.txt")).Trim());
                string screen = game.Do("click gameoverButton", "show");
                Assert.Contains("text: YOUR SCORE\nyourHighScore: 00123456\nbutton highscoreSubmitButton: Continue\n", screen);
                screen = game.Do("click highscoreSubmitButton", "wait 1500", "show");
                Assert.Contains("button startGame: Start Game", screen);
                // The table row shows rank 1, bob, map 1's name and the score padded to eight
                // digits.
                Assert.Contains("text: 1\ntext: bob\ntext: Three Bridges\ntext: 00123456\n", screen);
            }
        }

        [Fact]
        public void StartingGamesRecordsAPlayAtMostOncePer200Frames()
        {
            using (Game game = OnMap1())
            {
                string plays = Path.Combine(game.Root, "site", "plays.txt");
                // The instance id is the third comma-separated field of the settings line starting
                // with InstanceID.
                string id = File.ReadAllLines(Path.Combine(game.Root, "storage", "settings.txt")).Single(l => l.StartsWith("InstanceID")).Split(',')[2];
                // A guest play is stored with an empty user, hence two tabs before the id.
                Assert.EndsWith("\t\t" + id, File.ReadAllText(plays).Trim());
                game.Do("click ElementGameMenuButton", "click quitGame", "wait 1000");
                game.StartMap(1);
                game.Do("wait 6000", "click ElementGameMenuButton", "click quitGame", "wait 1000");
                // The second start came too soon after the first, so it recorded no play.
                Assert.Single(File.ReadAllLines(plays));
                game.StartMap(1);
                game.Do("wait 500");
                // This start comes after the further quit, wait and load, and it adds the second
                // record.
                Assert.Equal(2, File.ReadAllLines(plays).Length);
            }
        }

        [Fact]
        public void EnemiesRouteRoundATowerPlacedInTheirWay()
        {
            using (Game game = OnMap1())
            {
                string screen = game.Do("click ElementSendWaveButton", "wait 1500", "show");
                // A Bike1 at y 192 is on row 7 (192/32+1), still left of x 160.
                Assert.Contains(LevelTests.Units(screen), u => u.Type == "Bike1" && u.X < 160 && u.Y == 192);
                game.Do("down ElementBuildItemsPanel/0 5 5");
                game.Click(9, 7);
                bool passed = false;
                for (int frame = 0; frame < 300; frame++)
                {
                    // 300 waits of 34 ms. In each, no Bike1 centre may lie in the tower's cell
                    // (9,7), and one must get past x 288, the tower's column.
                    foreach (var unit in LevelTests.Units(game.Do("wait 34", "show")).Where(u => u.Type == "Bike1"))
                    {
                        Assert.False((int)(unit.X + 16) / 32 + 1 == 9 && (int)(unit.Y + 16) / 32 + 1 == 7, "an enemy walked through the tower");
                        passed |= unit.X > 9 * 32;
                    }
                }
                Assert.True(passed);
            }
        }

        private class TowerAttackAlways : System.Random
        {
            /// <summary>
            /// Returns 0 for every bound, so every roll the game makes with Next(maxValue) comes
            /// out the same way.
            /// </summary>
            public override int Next(int maxValue)
            {
                return 0;
            }
        }

        [Fact]
        public void AUnitWhoseFirstSearchFindsNoRouteLeavesItsEntranceLater()
        {
            using (Game game = new Game())
            {
                game.Start();
                game.StartMap(5);
                game.Do("wait 500");
                // Replaces the static Random property of Components.Common through reflection. The
                // test below relies on it for units going for towers.
                game.Page.GetType().Assembly.GetType("SuperTowerDefense.Components.Common").GetProperty("Random").SetValue(null, new TowerAttackAlways());
                game.SetMoney(10000);
                game.Do("down ElementBuildItemsPanel/0 5 5");
                // Builds machine guns along row 1, columns 1 to 10.
                for (int column = 1; column <= 10; column++) game.Click(column, 1);
                // Wave 3 comes from (14,14) only. Its first unit takes the route to the base, which leaves (14,13) ignored for a while.
                object Deployed(int unitNo) => Game.Items(game.Page, "_level._enemyUnits").FirstOrDefault(u => (int)Game.Get(u, "WaveNo") == 2 && (int)Game.Get(u, "UnitNo") == unitNo);
                // WaveNo 2 is the third wave. Waves are sent until its first unit is deployed, for
                // at most 600 steps.
                for (int step = 0; Deployed(0) == null && step < 600; step++) game.Do("click ElementSendWaveButton", "wait 100");
                game.Click(11, 1);
                // With 11 towers the second unit goes for a tower, and its search from (14,14) finds nothing; its route later starts north.
                for (int step = 0; Deployed(1) == null && step < 100; step++) game.Do("wait 100");
                object unit = Deployed(1);
                // 416 = (14-1)*32, the top-left of the entrance cell (14,14).
                Assert.Equal((416.0, 416.0), ((double)Game.Get(unit, "x"), (double)Game.Get(unit, "y")));
                // An empty Path means the search found no route.
                Assert.Empty(Game.Items(unit, "Path"));
                game.Do("wait 8000");
                // Eight seconds later the unit has moved off its entrance.
                Assert.NotEqual((416.0, 416.0), ((double)Game.Get(unit, "x"), (double)Game.Get(unit, "y")));
            }
        }

        [Fact]
        public void FinishedExplosionsAndBombsLeaveTheMap()
        {
            using (Game game = OnMap1())
            {
                game.SetMoney(5000);
                game.Do("down ElementBuildItemsPanel/0 5 5");
                // Three machine guns kill enemies so explosions appear, and item 9 dropped at cell
                // (10,10) adds a bomb.
                foreach (var (column, row) in new[] { (4, 6), (6, 8), (8, 6) }) game.Click(column, row);
                game.Do("down ElementBuildItemsPanel/9 5 5");
                game.Click(10, 10);
                game.Do("click ElementSendWaveButton", "wait 8000");
                IEnumerable<object> Visible(string canvas, string type) => Game.Items(game.Page, "_level." + canvas + ".Children")
                    .Where(e => e.GetType().Name == type && Game.Get(e, "Visibility").ToString() == "Visible");
                Assert.Contains(Game.Items(game.Page, "_level._overlay.Children"), e => e.GetType().Name == "Explosion");
                // Explosions stay in the overlay, but none that finished playing may still be
                // visible.
                Assert.DoesNotContain(Visible("_overlay", "Explosion"), e => Game.Get(e, "PlayState").ToString() == "Stopped");
                // No bomb is still visible on the objects canvas once it has gone off.
                Assert.Empty(Visible("_objects", "Bomb"));
            }
        }
    }
}
