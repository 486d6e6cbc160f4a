/*
 * Keeps a fixed 23 by 15 grid of cell contents and answers movement and placement questions about
 * it. FindPath runs an A* search over the eight neighbours of each cell. It returns the target
 * CellRef, whose Parent chain leads back to the start, or null if there is no path. WalkableTypes
 * decides which cell types can be entered, and cells in PathFindingIgnore are treated as already
 * closed. TestLOS walks a straight line of cells. GetCellNearTarget picks a random empty cell away
 * from a home point, and the GetAdjacentCells methods collect the non-empty cells around a point.
 */
namespace SuperTowerDefense.Components
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    public class PathFindingMap
    {
        public const int CellWidth = 32;
        public const int CellHeight = 32;

        protected int _width;
        protected int _height;

        /// <summary>
        /// Indexed as [x, y]. The constructor allocates it but does not fill it, and Set disposes
        /// the current entry before replacing it.
        /// </summary>
        public CellContent[,] Grid { get; set; }

        public int Width
        {
            get { return _width; }
        }

        public int Height
        {
            get { return _height; }
        }

        /// <summary>
        /// Empty at first, so IsCellWalkable returns false everywhere until types are added. A path
        /// can then reach only a target next to the start.
        /// </summary>
        public List<GridElement> WalkableTypes { get; set; }
        /// <summary>
        /// Added to the closed list before the search, so A* never expands these cells.
        /// </summary>
        public List<CellRef> PathFindingIgnore { get; set; }

        public PathFindingMap()
        {
            _width = 23;
            _height = 15;
            Grid = new CellContent[_width, _height];
            WalkableTypes = new List<GridElement>();
            PathFindingIgnore = new List<CellRef>();
        }

        #region A* PathFinding

        /// <summary>
        /// PathFinding algorithm, Returns : List of Cells
        /// 
        /// F = G + H
        /// G = ADJACENT_SQUARE_COST + PARENT_G
        /// H = ABS(CURRENT_SQUARE.x - TARGET_SQUARE.x) + ABS(CURRENT_SQUARE.y - TARGET_SQUARE.y)
        /// ADJACENT_SQUARE_COST = 10
        /// 
        ///  1. Add the starting square (or node) to the open list.
        ///
        ///  2. Repeat the following:
        ///
        ///  a) Look for the lowest F cost square on the open list. We refer to this as the current square.
        ///
        ///  b) Switch it to the closed list.
        ///
        ///  c) For each of the 8 squares adjacent to this current square …
        ///
        ///                     If it is not walkable or if it is on the closed list,
        ///                             ignore it.
        ///                             
        ///                     If it isn’t on the open list,
        ///                             add it and compute its score.
        ///                             
        ///                     If it is on the open list already,
        ///                             check to see if this path to that square is better, using 
        ///                             G cost as the measure.
        ///                             
        ///                             A lower G cost means that this is a better path.
        ///                             If so, change the parent of the square to the current square,
        ///                             and recalculate the G and F scores of the square.
        ///
        ///  3. Stop when you:
        ///             Add the target square to the closed list, in which case the path has been found,
        ///             Fail to find the target square, and the open list is empty. In this case, there is no path.
        ///
        /// </summary>
        public CellRef FindPath(int x, int y, int targetX, int targetY)
        {
            // Uses the ignore list by default.
            return FindPath(x, y, targetX, targetY, true);
        }

        /// <summary>
        /// The start cell is not checked for walkability and has G and H of zero. The search ends
        /// when the target leaves the open list or when the open list is empty.
        /// </summary>
        public CellRef FindPath(int x, int y, int targetX, int targetY, bool useIgnoreList)
        {
            List<CellRef> open = new List<CellRef>();
            List<CellRef> closed = new List<CellRef>();
            // Index = y * width + x gives each cell a unique id; for example, (3, 2) gives 2 * 23
            // + 3 = 49. The open and closed lists are searched by this id.
            CellRef currentCell = new CellRef(null, y * _width + x, x, y, 0, 0);
            
            CellRef result = null;

            open.Add(currentCell);

            if (useIgnoreList)
            {
                closed.AddRange(PathFindingIgnore);
            }

            // currentCell is reset on every pass, so the loop ends only through one of the breaks.
            while (currentCell != null)
            {
                // default score to the highest possible
                int lowest_F_Score = 999999;
                currentCell = null;

                // determine lowest f cost
                foreach (CellRef cell in open)
                {
                    // Using <= means that among equal F scores, the cell added to the open list
                    // last wins.
                    if (cell.FCost <= lowest_F_Score)
                    {
                        lowest_F_Score = cell.FCost;
                        currentCell = cell;
                    }
                }

                // no path
                if (currentCell == null) break;

                // remove from the open list
                int cellIndex = IndexOfCell(open, currentCell.Index);
                // The cell was just taken from the open list, so it is always found there.
                if (cellIndex >= 0) open.RemoveAt(cellIndex);
                
                // add to closed list
                closed.Add(currentCell);

                // are we there? - woot
                if (currentCell.X == targetX && currentCell.Y == targetY)
                {
                    // The target counts as reached when it is taken from the open list, not when
                    // it is first added, so its G is already the lowest found.
                    result = currentCell;
                    break;
                }

                // add 8 adjacent cells
                /*
                 * 
                 *          1  2  3
                 *          4  x  5
                 *          6  7  8
                 * 
                 * diagonals: 1, 3, 6, 8
                 * */

                CellRef newCell;

                // diagonals require an extra check, to prevent cutting through
                // two objects

                // cell 1
                newCell = Get(currentCell, currentCell.X - 1, currentCell.Y - 1, 14, targetX, targetY, currentCell.X, currentCell.Y - 1, currentCell.X - 1, currentCell.Y);
                // Cell 1 is the upper-left diagonal and costs 14, roughly 10 times the square root
                // of 2. Both (x, y-1) and (x-1, y) must be walkable, so the path cannot slip
                // between two blocked corners.
                if (newCell != null && !ConstainsCell(closed, newCell.Index))
                {
                    if (!ConstainsCell(open, newCell.Index))
                    {
                        open.Add(newCell);
                    }
                    else
                    {
                        // The neighbour is already open, so this route replaces the old one only
                        // if it gives a lower G.
                        DetermineBest(GetCellAtIndex(open, newCell.Index), newCell);
                    }
                }

                // cell 2
                newCell = Get(currentCell, currentCell.X, currentCell.Y - 1, 10, targetX, targetY, -1, -1, -1, -1);
                // Orthogonal steps cost 10, and passing -1 skips the corner check.
                if (newCell != null && !ConstainsCell(closed, newCell.Index))
                {
                    if (!ConstainsCell(open, newCell.Index))
                    {
                        open.Add(newCell);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(open, newCell.Index), newCell);
                    }
                }
                
                // cell 3
                newCell = Get(currentCell, currentCell.X + 1, currentCell.Y - 1, 14, targetX, targetY, currentCell.X, currentCell.Y - 1, currentCell.X + 1, currentCell.Y);
                // Cell 3 is the upper-right diagonal. It depends on (x, y-1) and (x+1, y).
                if (newCell != null && !ConstainsCell(closed, newCell.Index))
                {
                    if (!ConstainsCell(open, newCell.Index))
                    {
                        open.Add(newCell);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(open, newCell.Index), newCell);
                    }
                }

                // cell 4
                newCell = Get(currentCell, currentCell.X - 1, currentCell.Y, 10, targetX, targetY, -1, -1, -1, -1);
                if (newCell != null && !ConstainsCell(closed, newCell.Index))
                {
                    if (!ConstainsCell(open, newCell.Index))
                    {
                        open.Add(newCell);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(open, newCell.Index), newCell);
                    }
                }

                // cell 5
                newCell = Get(currentCell, currentCell.X + 1, currentCell.Y, 10, targetX, targetY, -1, -1, -1, -1);
                if (newCell != null && !ConstainsCell(closed, newCell.Index))
                {
                    if (!ConstainsCell(open, newCell.Index))
                    {
                        open.Add(newCell);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(open, newCell.Index), newCell);
                    }
                }

                // cell 6
                newCell = Get(currentCell, currentCell.X - 1, currentCell.Y + 1, 14, targetX, targetY, currentCell.X - 1, currentCell.Y, currentCell.X, currentCell.Y + 1);
                // Cell 6 is the lower-left diagonal. It depends on (x-1, y) and (x, y+1).
                if (newCell != null && !ConstainsCell(closed, newCell.Index))
                {
                    if (!ConstainsCell(open, newCell.Index))
                    {
                        open.Add(newCell);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(open, newCell.Index), newCell);
                    }
                }

                // cell 7
                newCell = Get(currentCell, currentCell.X, currentCell.Y + 1, 10, targetX, targetY, -1, -1, -1, -1);
                if (newCell != null && !ConstainsCell(closed, newCell.Index))
                {
                    if (!ConstainsCell(open, newCell.Index))
                    {
                        open.Add(newCell);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(open, newCell.Index), newCell);
                    }
                }
                
                // cell 8
                newCell = Get(currentCell, currentCell.X + 1, currentCell.Y + 1, 14, targetX, targetY, currentCell.X + 1, currentCell.Y, currentCell.X, currentCell.Y + 1);
                // Cell 8 is the lower-right diagonal. It depends on (x+1, y) and (x, y+1).
                if (newCell != null && !ConstainsCell(closed, newCell.Index))
                {
                    if (!ConstainsCell(open, newCell.Index))
                    {
                        open.Add(newCell);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(open, newCell.Index), newCell);
                    }
                }
            }

            // Returns null when the open list runs out before the target is reached.
            return (result);
        }

        /// <summary>
        /// Returns the cell object held in the list, so changes made by DetermineBest reach the
        /// entry the search will use. Returns null when no cell has that id.
        /// </summary>
        private CellRef GetCellAtIndex(List<CellRef> cells, int index)
        {
            int idx = IndexOfCell(cells, index);
            if (idx >= 0)
                return (cells[idx]);

            return (null);

        }

        private bool ConstainsCell(List<CellRef> cells, int index)
        {
            return (IndexOfCell(cells, index) >= 0);
        }

        /// <summary>
        /// A linear scan that returns the first match or -1. Because of it, each neighbour check
        /// costs time in proportion to the list size.
        /// </summary>
        private int IndexOfCell(List<CellRef> cells, int index)
        {
            int result = -1;

            for (int i = 0; i < cells.Count; i++)
            {
                if (cells[i].Index == index)
                {
                    result = i;
                    break;
                }
            }
            return (result);
        }

        /// <summary>
        /// Makes at most six tries, while error counts down from 5 to 0. Each try picks a random
        /// cell in a band set by target and accepts it if it is Empty and more than three cells
        /// from home on at least one axis. If every try fails, both outputs stay -1. A target value
        /// other than the three cases uses min 0 and max 2.
        /// </summary>
        public void GetCellNearTarget(int x, int y, int homeX, int homeY, TargetMovePosition target, out int resultX, out int resultY)
        {
            int min = 0;
            int max = 2;
            Random r = Common.Random;

            int error = 5;
            int cx;
            int cy;
            int hdist_x;
            int hdist_y;

            resultX = -1;
            resultY = -1;

            while (error >= 0)
            {
                switch (target)
                {
                    case TargetMovePosition.Close:
                        min = 2;
                        max = 5;
                        break;
                    case TargetMovePosition.Medium:
                        min = 4;
                        max = 6;
                        break;
                    case TargetMovePosition.Far:
                        min = 6;
                        max = 7;
                        break;
                }

                // r.Next(max << 1) gives 0 to 2*max-1, so for Close (min 2, max 5) cx falls in
                // x-2 to x+7.
                cx = x + min + (max - r.Next(max << 1));
                // The y offset uses the same formula with its own random draw. For Medium (min 4,
                // max 6) both offsets range from -1 to +10, and for Far (min 6, max 7) from 0 to
                // +13.
                cy = y + min + (max - r.Next(max << 1));

                hdist_x = cx - homeX;
                hdist_y = cy - homeY;

                if (hdist_x < 0)
                    hdist_x *= -1;

                if (hdist_y < 0)
                    hdist_y *= -1;

                // Both distances below 4 means the cell lies within the 7 by 7 block around home,
                // so it is rejected.
                if (hdist_x < 4 && hdist_y < 4)
                {
                    error--;
                    continue;
                }

                // Off-grid positions come back as Object from Get, so they are rejected here as
                // well.
                if (Get(cx, cy).Type == GridElement.Empty)
                {
                    resultX = cx;
                    resultY = cy;
                    return;
                }

                error--;
            }
        }

        /// <summary>
        /// For coordinates off the grid, returns a new Object cell with null content instead of
        /// throwing, so callers treat the border as blocked. The grid itself is not changed.
        /// </summary>
        public CellContent Get(int x, int y)
        {
            if (x < 0 || x >= _width || y < 0 || y >= _height) return new CellContent(GridElement.Object, null);
            
            return this.Grid[x, y];
        }

        /// <summary>
        /// Writes off the grid are ignored. The entry being replaced is disposed before the new
        /// content takes its place.
        /// </summary>
        public void Set(int x, int y, CellContent content)
        {
            if (x < 0 || x >= _width || y < 0 || y >= _height) return;

            this.Grid[x, y].Dispose();
            this.Grid[x, y] = content;
        }

        /// <summary>
        /// Off-grid cells are never walkable. Otherwise the cell's Type must be listed in
        /// WalkableTypes.
        /// </summary>
        public bool IsCellWalkable(int x, int y)
        {
            if (x < 0 || x >= _width || y < 0 || y >= _height) return false;

            return this.WalkableTypes.Contains(this.Grid[x, y].Type);
        }

        /// <summary>
        /// Both cells refer to the same grid cell and target, so their heuristics match and only
        /// Parent and GCost need copying.
        /// </summary>
        private void DetermineBest(CellRef existingCell, CellRef newCell)
        {
            if (newCell.GCost < existingCell.GCost)
            {
                // better path, because of a shorter distance to this target
                existingCell.Parent = newCell.Parent;
                existingCell.GCost = newCell.GCost;
            }
        }

        /// <summary>
        /// Builds a candidate neighbour, or returns null if it cannot be entered. The target is
        /// accepted even when its type is not walkable, so a path can end on a blocked cell.
        /// </summary>
        private CellRef Get(CellRef parent, int x, int y, int gCost, int targetX, int targetY, int dep1x, int dep1y, int dep2x, int dep2y)
        {
            bool isWalkable = ((x == targetX && y == targetY) || IsCellWalkable(x, y));

            if (isWalkable)
            {
                // A dep1x of -1 marks an orthogonal step. For diagonal steps both corner cells
                // must be walkable, even when the diagonal cell is the target.
                if (dep1x >= 0)
                {
                    // cannot go directly through two objects..
                    if (!IsCellWalkable(dep1x, dep1y) || !IsCellWalkable(dep2x, dep2y)) return null;
                }

                // H is the Manhattan distance times 10. From (2, 3) to (5, 1) it is (3 + 2) * 10 =
                // 50, and G adds this step's cost to the parent's G.
                int distX = targetX - x;
                int distY = targetY - y;
                if (distX < 0) distX = -distX;
                if (distY < 0) distY = -distY;

                return new CellRef
                (
                    parent,
                    (y * _width) + x,
                    x,
                    y,
                    gCost + (parent != null ? parent.GCost : 0),
                    (distX + distY) * 10
                );
            }

            return null;
        }

        #endregion A* PathFinding

        #region Line of Sight

        /// <summary>
        /// Steps cell by cell along the longer axis and moves one cell along the shorter axis
        /// whenever the accumulated error reaches the long distance. It checks the start cell and
        /// every cell before the end, but never the end cell. If the two points are the same, it
        /// returns true without checking anything.
        /// </summary>
        public bool TestLOS(int x1, int y1, int x2, int y2)
        {
            double distX = Math.Abs((double)x2 - x1);
            double distY = Math.Abs((double)y2 - y1);

            int testX = x1;
            int testY = y1;

            int modX1, modY1;
            int modX2, modY2;

            modX1 = 0; modY1 = 0;
            modX2 = 0; modY2 = 0;

            // Direction of each step is +1 or -1. Equal coordinates count as positive, which has
            // no effect because that axis then never accumulates error.
            if (x2 < x1) modX1 = -1; else modX1 = 1;
            if (y2 < y1) modY1 = -1; else modY1 = 1;

            modX2 = modX1;
            modY2 = modY1;

            double maxDist, cnt;

            double error;
            double errorAdd;
            double errorMin;

            // X-major case: x moves on every step and y only when the error overflows. For (0,0)
            // to (4,2) the cells checked are (0,0), (1,1), (2,1) and (3,2).
            if (distX >= distY)
            {
                modX1 = 0;
                modY2 = 0;

                maxDist = distX;
                error = distX * 0.5;
                errorAdd = distY;
                errorMin = distX;
            }
            else
            {
                // Y-major case: the roles swap, so y moves on every step and x only on overflow.
                modY1 = 0;
                modX2 = 0;

                maxDist = distY;
                error = distY * 0.5;
                errorAdd = distX;
                errorMin = distY;
            }

            cnt = maxDist;

            while (cnt > 0)
            {
                // The first blocked cell ends the test at once.
                if (!IsCellWalkable(testX, testY))
                    return false;

                error += errorAdd;

                if (error >= errorMin)
                {
                    error -= errorMin;
                    testX += modX1;
                    testY += modY1;
                }

                testX += modX2;
                testY += modY2;

                cnt--;
            }

            return (true);
        }

        #endregion Line of Sight

        #region CellContent Information

        /// <summary>
        /// Collects the non-empty cells among the centre and its four orthogonal neighbours, in the
        /// order up, left, centre, right, down. Interior points read the grid directly. Points on
        /// the border go through Get, so missing neighbours are skipped; that branch filters on
        /// Content being non-null rather than on Type.
        /// </summary>
        public List<CellContent> GetAdjacentCells(int x, int y)
        {
            List<CellContent> results = new List<CellContent>();

            // make the mapper automatically detect off cells
            if (x >= 1 && x < Width - 1 && y >= 1 && y < Height - 1)
            {
                if (Grid[x, y - 1].Type != GridElement.Empty) results.Add(Grid[x, y - 1]);
                if (Grid[x - 1, y].Type != GridElement.Empty) results.Add(Grid[x - 1, y]);
                if (Grid[x, y].Type != GridElement.Empty) results.Add(Grid[x, y]);
                if (Grid[x + 1, y].Type != GridElement.Empty) results.Add(Grid[x + 1, y]);
                if (Grid[x, y + 1].Type != GridElement.Empty) results.Add(Grid[x, y + 1]);
            }
            else
            {
                // Get returns null content for off-grid positions, so Grid is indexed only when
                // the position is in range.
                if (Get(x, y - 1).Content != null) results.Add(Grid[x, y - 1]);
                if (Get(x - 1, y).Content   != null) results.Add(Grid[x - 1, y]);
                if (Get(x, y).Content       != null) results.Add(Grid[x, y]);
                if (Get(x + 1, y).Content   != null) results.Add(Grid[x + 1, y]);
                if (Get(x, y + 1).Content   != null) results.Add(Grid[x, y + 1]);
            }

            return (results);
        }

        /// <summary>
        /// Collects the non-empty cells in the square of side 2 * radius + 1 around the point,
        /// clipped to the grid and listed row by row. An interior point with radius 1 takes the
        /// unrolled 3 by 3 path.
        /// </summary>
        public List<CellContent> GetAdjacentCells(int x, int y, int radius)
        {
            List<CellContent> results = new List<CellContent>();

            // make the mapper automatically detect off cells
            if (x >= 1 && x < Width - 1 && y >= 1 && y < Height - 1 && radius == 1)
            {
                if (Grid[x - 1, y - 1].Type != GridElement.Empty) results.Add(Grid[x - 1, y - 1]);
                if (Grid[x, y - 1].Type != GridElement.Empty) results.Add(Grid[x, y - 1]);
                if (Grid[x + 1, y - 1].Type != GridElement.Empty) results.Add(Grid[x + 1, y - 1]);

                if (Grid[x - 1, y].Type != GridElement.Empty) results.Add(Grid[x - 1, y]);
                if (Grid[x, y].Type != GridElement.Empty) results.Add(Grid[x, y]);
                if (Grid[x + 1, y].Type != GridElement.Empty) results.Add(Grid[x + 1, y]);

                if (Grid[x - 1, y + 1].Type != GridElement.Empty) results.Add(Grid[x - 1, y + 1]);
                if (Grid[x, y + 1].Type != GridElement.Empty) results.Add(Grid[x, y + 1]);
                if (Grid[x + 1, y + 1].Type != GridElement.Empty) results.Add(Grid[x + 1, y + 1]);
            }
            else
            {
                // For example, radius 2 at (0,0) scans i and j from -2 to 2, but only the 3 by 3
                // corner inside the grid is read. Radius 0 reads just the centre cell.
                int startX = x - radius;
                int startY = y - radius;
                int endX = x + radius;
                int endY = y + radius;

                for (int j = startY; j <= endY; j++)
                {
                    for (int i = startX; i <= endX; i++)
                    {
                        if (i >= 0 && i < _width && j >= 0 && j < _height)
                        {
                            if (Grid[i, j].Type != GridElement.Empty) results.Add(Grid[i, j]);
                        }
                    }
                }
            }

            return (results);
        }

        #endregion CellContent Information
    }
}
