/*
 * Defines a named game entity with an integer ID and a per-instance string dictionary, and a user
 * type that can be read from an XML element's attributes. The parameterless constructor uses ID -1
 * and an empty name.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using System.Xml;

namespace SuperTowerDefense.Components
{
    public class GameComponent
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> Variables { get; set; }

        public GameComponent()
        {
            ID = -1;
            Name = string.Empty;
            Variables = new Dictionary<string, string>();
        }

        public GameComponent(int id, string name)
        {
            ID = id;
            Name = name;
            Variables = new Dictionary<string, string>();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class GameUser : GameComponent
    {
        public bool IsLocal { get; set; }
        public bool IsCpu { get; set; }
        public GameUser(int id, string name)
            : base(id, name)
        {
            IsLocal = false;
            IsCpu = false;
        }

        /// <summary>
        /// The reader must be positioned on an element; a missing "i" attribute makes int.Parse
        /// throw, and a missing "n" leaves Name null.
        /// </summary>
        public GameUser(XmlReader reader)
        {
            ID = int.Parse(reader.GetAttribute("i"));
            Name = reader.GetAttribute("n");
            IsLocal = false;
            IsCpu = false;
        }
    }
}
