/*
 * One highscore entry: player name, score, date and level number.
 */
using System;

namespace SuperTowerDefense.Components
{
    public class Highscore
    {
        public string Username { get; set; }
        public int Score { get; set; }
        public DateTime Date { get; set; }
        public int Level { get; set; }
    }
}
