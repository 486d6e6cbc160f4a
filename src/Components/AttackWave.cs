/*
 * Builds one wave of attackers from an XML Wave element, which takes one of three forms. A Loop
 * attribute records a loop marker only. A Type attribute is expanded into Count identical units
 * that cycle through comma-separated start positions. Otherwise, nested Unit elements are read
 * until the closing Wave tag. Score and money per kill come from a fixed table keyed by unit type,
 * and Clone copies every setting into a new wave whose list holds each unit's Clone().
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;

namespace SuperTowerDefense.Components
{
    public class AttackWave
    {
        public List<WaveUnit> Units { get; set; }
        public int UnitScore { get; set; }
        public int UnitMoney { get; set; }
        public int Delay { get; set; }
        /// <summary>
        /// Set only from the Loop attribute; a wave read that way has no units, and its Delay,
        /// score, money and SpeedMultiplier keep their default values.
        /// </summary>
        public int Loop { get; set; }
        public double SpeedMultiplier { get; set; }
        public int Level { get; set; }
        /// <summary>
        /// Used by Clone; starts with an empty unit list and a speed multiplier of 1.
        /// </summary>
        public AttackWave()
        {
            Units = new List<WaveUnit>();
            SpeedMultiplier = 1;
        }
        /// <summary>
        /// The reader must be positioned on the Wave element, since GetAttribute reads the
        /// attributes of the current node.
        /// </summary>
        public AttackWave(XmlReader reader)
        {
            Units = new List<WaveUnit>();
            Loop = 0;
            if (reader.GetAttribute("Loop") != null)
            {
                Loop = int.Parse(reader.GetAttribute("Loop"));
                // Returning here means loop elements need no StartGridX, StartGridY or Delay
                // attributes.
                return;
            }
            // The two lists are paired by index, but wrapping below is driven by the X list's
            // length, so the Y list needs at least as many entries.
            string[] startX = reader.GetAttribute("StartGridX").Split(new char[]
            {
                ','
            });
            string[] startY = reader.GetAttribute("StartGridY").Split(new char[]
            {
                ','
            });
            // The right shift halves the XML delay with integer truncation: 3000 becomes 1500 and
            // 7 becomes 3; UnitDelay is halved the same way below.
            this.Delay = int.Parse(reader.GetAttribute("Delay")) >> 1;
            this.SpeedMultiplier = 1;
            if (reader.GetAttribute("Type") != null)
            {
                // Names are matched case-insensitively, and a name that is not a GameUnitType
                // throws. Types without a case here, such as Base or the tower types, leave
                // UnitScore and UnitMoney at 0.
                GameUnitType unitType = (GameUnitType)Enum.Parse(typeof(GameUnitType), reader.GetAttribute("Type"), true);
                switch (unitType)
                {
                    case GameUnitType.Bike1:
                        this.UnitScore = 500;
                        this.UnitMoney = 30;
                        break;
                    case GameUnitType.Buggy1:
                        this.UnitScore = 560;
                        this.UnitMoney = 45;
                        break;
                    case GameUnitType.Buggy2:
                        this.UnitScore = 660;
                        this.UnitMoney = 70;
                        break;
                    case GameUnitType.Fighter:
                        this.UnitScore = 950;
                        this.UnitMoney = 100;
                        break;
                    case GameUnitType.Stealth:
                        this.UnitScore = 950;
                        this.UnitMoney = 130;
                        break;
                    case GameUnitType.Glider:
                        this.UnitScore = 720;
                        this.UnitMoney = 55;
                        break;
                    case GameUnitType.Launcher1:
                        this.UnitScore = 750;
                        this.UnitMoney = 70;
                        break;
                    case GameUnitType.MiscUnit1:
                        this.UnitScore = 720;
                        this.UnitMoney = 60;
                        break;
                    case GameUnitType.MiscUnit2:
                        this.UnitScore = 950;
                        this.UnitMoney = 90;
                        break;
                    case GameUnitType.Tank1:
                        this.UnitScore = 900;
                        this.UnitMoney = 80;
                        break;
                    case GameUnitType.Tank2:
                        this.UnitScore = 950;
                        this.UnitMoney = 110;
                        break;
                    case GameUnitType.Tank3:
                        this.UnitScore = 720;
                        this.UnitMoney = 60;
                        break;
                    case GameUnitType.Tank4:
                        this.UnitScore = 1100;
                        this.UnitMoney = 140;
                        break;
                    case GameUnitType.Tank5:
                        this.UnitScore = 1500;
                        this.UnitMoney = 180;
                        break;
                    case GameUnitType.Tank6:
                        this.UnitScore = 1350;
                        this.UnitMoney = 150;
                        break;
                    case GameUnitType.Trike1:
                        this.UnitScore = 640;
                        this.UnitMoney = 35;
                        break;
                    default:
                        break;
                }
                int count = int.Parse(reader.GetAttribute("Count"));
                int unitDelay = int.Parse(reader.GetAttribute("UnitDelay"));
                int i = 0;
                int startIndex = 0;
                // Start positions are used round-robin: with Count 5 and StartGridX "1,4", units
                // take indexes 0, 1, 0, 1, 0.
                while (i < count)
                {
                    int gridX = int.Parse(startX[startIndex]);
                    int gridY = int.Parse(startY[startIndex]);
                    startIndex++;
                    if (startIndex >= startX.Length)
                    {
                        startIndex = 0;
                    }
                    this.Units.Add(new WaveUnit(unitType, unitDelay >> 1, gridX, gridY));
                    i++;
                }
                return;
            }

            // Each Unit element is handed to WaveUnit's reader constructor while the reader sits
            // on it.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Unit")
                {
                    this.Units.Add(new WaveUnit(reader));
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Wave")
                {
                    // Steps past the Wave end tag so the caller's next read starts at the
                    // following node; if no end tag appears, the loop simply runs out at the end
                    // of the document.
                    reader.Read();
                    return;
                }
            }
        }
        /// <summary>
        /// Every settable property is copied; the units are copied through WaveUnit.Clone rather
        /// than shared.
        /// </summary>
        public AttackWave Clone()
        {
            AttackWave attackWave = new AttackWave();
            foreach (WaveUnit current in this.Units)
            {
                attackWave.Units.Add(current.Clone());
            }
            attackWave.UnitScore = this.UnitScore;
            attackWave.UnitMoney = this.UnitMoney;
            attackWave.Delay = this.Delay;
            attackWave.Loop = this.Loop;
            attackWave.SpeedMultiplier = this.SpeedMultiplier;
            attackWave.Level = this.Level;
            return attackWave;
        }
    }
}
