/*
 * Holds a search node for grid path finding: a position, a link to the node it was reached from,
 * and the costs that rank it, where FCost is the step cost so far plus the estimate. GetPath
 * follows Parent links back to the start and returns the nodes start first, stamping each with the
 * current Common.Ticks. Dispose walks the same chain but clears the links instead.
 */
using System;
using System.Collections.Generic;

namespace SuperTowerDefense.Components
{
    public class CellRef
    {
        public int Index
        {
            get;
            set;
        }

        public int X
        {
            get;
            set;
        }

        public int Y
        {
            get;
            set;
        }

        public CellRef Parent
        {
            get;
            set;
        }

        public int GCost
        {
            get;
            set;
        }

        public int HCost
        {
            get;
            set;
        }

        public int FCost
        {
            get
            {
                return this.GCost + this.HCost;
            }
        }

        public int TickCreated {get; set;}

        public CellRef()
        {
            this.Index = 0;
            this.X = 0;
            this.Y = 0;
            this.Parent = null;
            this.GCost = 0;
            this.HCost = 0;
            this.TickCreated = 0;
        }

        /// <summary>
        /// Only position and TickCreated are set here; Index and both costs stay 0, and Parent
        /// stays null.
        /// </summary>
        public CellRef(int x, int y)
        {
            this.X = x;
            this.Y = y;
            this.TickCreated = 0;
        }

        public CellRef(CellRef parent, int index, int x, int y, int gCost, int hCost)
        {
            this.Parent = parent;
            this.Index = index;
            this.X = x;
            this.Y = y;
            this.GCost = gCost;
            this.HCost = hCost;
            this.TickCreated = 0;
        }

        /// <summary>
        /// Parent is shared with the source node, not copied, and TickCreated restarts at 0.
        /// </summary>
        public CellRef(CellRef source)
        {
            this.Parent = source.Parent;
            this.Index = source.Index;
            this.X = source.X;
            this.Y = source.Y;
            this.GCost = source.GCost;
            this.HCost = source.HCost;
            this.TickCreated = 0;
        }

        /// <summary>
        /// Recurses up through every ancestor, so after this call no node in the chain above still
        /// points to its parent.
        /// </summary>
        public void Dispose()
        {
            if (this.Parent != null)
            {
                this.Parent.Dispose();
            }

            this.Parent = null;
        }

        public List<CellRef> GetPath()
        {
            List<CellRef> path = new List<CellRef>();

            CellRef current = this;

            // The loop stops at the node whose Parent is null. Inserting at index 0 reverses the
            // walk, so a chain C→B→A gives [A, B, C].
            while (current != null)
            {
                current.TickCreated = Common.Ticks;
                path.Insert(0, current);
                current = current.Parent;
            }

            return path;
        }

        public override string ToString()
        {
            return X + "," + Y;
        }
    }
}
