/*
 * Describes one enemy entry in a wave: its unit type, a delay and a starting grid cell. An entry
 * can be built directly, read from an XML element, or copied with Clone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SuperTowerDefense.Components
{
    public class WaveUnit
    {
        #region ########## PROPERTIES ###########
        public GameUnitType Type { get; set; }
        public int StartGridX { get; set; }
        public int StartGridY { get; set; }
        public int Delay { get; set; }

        #endregion ########## PROPERTIES ###########

        public WaveUnit(GameUnitType type, int delay, int startGridX, int startGridY)
        {
            this.Type = type;
            this.Delay = delay;
            this.StartGridX = startGridX;
            this.StartGridY = startGridY;
        }

        public WaveUnit(XmlReader reader)
        {
            // Type is matched against GameUnitType names ignoring case, and Delay is parsed as an
            // integer; a missing or invalid attribute throws. Start cells stay 0, and the reader
            // is then moved forward one node.
            Type = (GameUnitType)Enum.Parse(typeof(GameUnitType), reader.GetAttribute("Type"), true);
            Delay = int.Parse(reader.GetAttribute("Delay"));
            reader.Read();
        }

        public WaveUnit Clone()
        {
            return new WaveUnit(Type, Delay, StartGridX, StartGridY);
        }

        public override string ToString()
        {
            return Type.ToString();
        }
    }
}
