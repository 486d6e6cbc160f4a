/*
 * Pairs a grid cell's element kind with the collidable object occupying it, if any. Empty returns
 * a fresh empty-kind cell with no occupant, and Dispose drops only the occupant reference, leaving
 * Type unchanged.
 */
using System;

namespace SuperTowerDefense.Components
{
    public class CellContent
    {
        public GridElement Type { get; set; }
        public Collidable Content { get; set; }

        public CellContent(GridElement type, Collidable content)
        {
            this.Type = type;
            this.Content = content;
        }

        public void Dispose()
        {
            this.Content = null;
        }

        public static CellContent Empty()
        {
            return new CellContent(GridElement.Empty, null);
        }

        public override string ToString()
        {
            return this.Type.ToString();
        }
    }
}
