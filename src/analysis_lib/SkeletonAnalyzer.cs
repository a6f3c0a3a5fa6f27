/*
 * Turns the nonzero pixels of a skeleton image, read as bytes, into a graph of tubes (pixel
 * chains) joined at branch nodes, then reports tube paths, tube centres, junction positions and
 * total length. The constructor only collects pixels; process_tubes must run before any getter
 * returns data, and reprocess_tubes rebuilds everything from the stored image. Tracing is a
 * depth-first walk: each popped branch point starts one tube per unmarked neighbour, fill_tube
 * follows the chain until a junction, dead end or visited pixel, and the tube's last pixel is
 * pushed as the next branch point. The IsMarked flag on each point is the shared visited state,
 * and each disconnected shape gets its own FigureNumber.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace vellefen
{
    public class SkeletonAnalyzer
    {
        /// <summary>
        /// One nonzero pixel; IsMarked records that tracing has visited it and is only cleared by
        /// building new points.
        /// </summary>
        public class SkeletonPoint
        {
            public int X;
            public int Y;
            public bool IsMarked;
            public SkeletonPoint(int x, int y)
            {
                this.X = x;
                this.Y = y;
                this.IsMarked = false;
            }

            public void mark()
            {
                this.IsMarked = true;
            }
        }

        /// <summary>
        /// A graph node at one pixel coordinate, listing every tube that starts or ends there;
        /// obtain_branch keeps at most one per coordinate.
        /// </summary>
        public class Branch
        {
            public int X;
            public int Y;
            public List<Tube> Tubes;
            /// <summary>
            /// Set to the start branch of the latest tube that ended here, so a later tube
            /// overwrites an earlier one.
            /// </summary>
            public Branch Prev = null;

            public Branch(SkeletonPoint p)
            {
                this.X = p.X;
                this.Y = p.Y;
                this.Tubes = new List<Tube>();
            }
            public void add_tube(Tube t)
            {
                this.Tubes.Add(t);
            }
        }
        /// <summary>
        /// An ordered pixel chain whose first and last points sit on StartBranch and EndBranch; as
        /// built by process_tubes it always holds at least two points.
        /// </summary>
        public class Tube
        {
            public List<SkeletonPoint> Points;
            public int FigureNumber;
            public Branch? StartBranch;
            public Branch? EndBranch;

            /// <summary>
            /// Matches by coordinates rather than by reference, scanning the whole chain.
            /// </summary>
            public bool is_my_point(SkeletonPoint seek_point)
            {
                List<SkeletonPoint> found = this.Points.Where(tube_point => tube_point.X == seek_point.X && tube_point.Y == seek_point.Y).ToList();
                return found.Count > 0;
            }
            public void add_point(SkeletonPoint p)
            {
                this.Points.Add(p);
            }
            /// <summary>
            /// Throws on an empty tube; traced tubes never hit that case because fill_tube always
            /// adds a point after the start point.
            /// </summary>
            public SkeletonPoint last_point()
            {
                return this.Points[this.Points.Count - 1];
            }
            public Tube()
            {
                this.Points = new List<SkeletonPoint>();
            }
        }

        List<Branch> Branches;
        List<Tube> Tubes;
        List<SkeletonPoint> SkeletonPoints;
        readonly Mat Image;

        /// <summary>
        /// Only a starting bound: process_tubes replaces it with the point count, which then caps
        /// both the outer trace loop and the length of a single walk in fill_tube.
        /// </summary>
        private int MAX_ITER =  1000000;

        /// <summary>
        /// Only collects pixels; call process_tubes before reading tubes or branches.
        /// </summary>
        public SkeletonAnalyzer(Mat src)
        {
            this.Branches = new List<Branch>();
            this.Tubes = new List<Tube>();
            this.SkeletonPoints = new List<SkeletonPoint>();
            this.set_points(src);
            this.Image = src;
        }

        /// <summary>
        /// Discards all tubes, branches and visited marks, including removals made by
        /// remove_terminal_tubes, and traces the stored image again.
        /// </summary>
        public void reprocess_tubes()
        {
            Branches = new List<Branch>();
            Tubes = new List<Tube>();
            this.SkeletonPoints = new List<SkeletonPoint>();

            this.set_points(Image);
            this.process_tubes();
        }


        /// <summary>
        /// Linear search by coordinate, so a pixel reached by several tubes shares one Branch.
        /// </summary>
        private Branch obtain_branch(SkeletonPoint p)
        {
            Branch b;
            List<Branch> branches_found = this.Branches.Where(b => b.X == p.X && b.Y == p.Y).ToList();
            if (branches_found.Count > 0)
            {
                b = branches_found[0];
            }
            else
            {
                b = new Branch(p);
                this.Branches.Add(b);
            }
            return b;
        }


        /// <summary>
        /// Returns the first unvisited point in list order; after process_tubes sorts the list,
        /// that is the unvisited pixel with the smallest X+Y.
        /// </summary>
        private SkeletonPoint? find_unmarked_point()
        {
            foreach (SkeletonPoint p in this.SkeletonPoints)
            {
                if (!p.IsMarked)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Skips the one-pixel image border, so border pixels never become points; points are added
        /// in row-major order.
        /// </summary>
        private void set_points(Mat src)
        {
            for (int y = 1; y < src.Rows - 1; y++)
            {
                for (int x = 1; x < src.Cols - 1; x++)
                {
                    if (src.At<byte>(y, x) > 0)
                    {
                        this.SkeletonPoints.Add(new SkeletonPoint(x, y));
                    }
                }
            }
        }

        public void process_tubes()
        {
            // An empty image leaves Tubes and Branches as they were.
            if (this.SkeletonPoints.Count < 1)
            {
                this.SkeletonPoints = new List<SkeletonPoint>();
                return;
            }
            // OrderBy is stable, so ties in X+Y keep row-major order; the first seed is the
            // top-left-most pixel.
            this.SkeletonPoints = this.SkeletonPoints.OrderBy(p => p.Y + p.X).ToList();
            Stack<SkeletonPoint> stack = new Stack<SkeletonPoint>();
            stack.Push(this.SkeletonPoints[0]);
            int figure_number = 0;
            MAX_ITER = this.SkeletonPoints.Count;
            // Each iteration either handles one stacked point or seeds a new figure, so the loop
            // is bounded by the number of points.
            for (int iteration = 0; iteration < MAX_ITER; iteration++)
            {
                if (stack.Count > 0)
                {
                    SkeletonPoint point = stack.Pop();
                    point.mark();
                    Branch start_branch = obtain_branch(point);

                    // The neighbour list is taken once, before tracing; if a tube traced for an
                    // earlier neighbour consumes a later one, fill_tube adds that marked point and
                    // stops, giving a two-point tube.
                    List<SkeletonPoint> unmarked_neighbors = this.neighbor_points(point).Where(p => !p.IsMarked).ToList();
                    foreach (SkeletonPoint np in unmarked_neighbors)
                    {

                        Tube tube = new Tube();
                        tube.FigureNumber = figure_number;
                        tube.add_point(point);

                        this.fill_tube(tube, np);
                        tube.StartBranch = start_branch;
                        start_branch.add_tube(tube);

                        SkeletonPoint end_point = tube.last_point();
                        Branch end_branch = obtain_branch(end_point);
                        tube.EndBranch = end_branch;
                        end_branch.add_tube(tube);
                        end_branch.Prev = start_branch;

                        this.Tubes.Add(tube);
                        // The tube's end is pushed so its remaining neighbours are traced later;
                        // an end that has none left yields no new tubes.
                        stack.Push(end_point);
                    }
                }
                else
                {
                    // An empty stack means the current figure is exhausted; the next unmarked
                    // pixel starts a new figure with the next number.
                    SkeletonPoint? unmarked = this.find_unmarked_point();
                    if (unmarked == null) break;
                    stack.Push(unmarked);
                    figure_number++;
                }
            }
        }

        /// <summary>
        /// Walks the chain from first_point, marking as it goes. Example: on a straight run
        /// A-B-C-D-E with A popped, it adds B, C and D (each with one unmarked neighbour), then E,
        /// where no unmarked neighbour and a single neighbour end the walk, giving tube A..E.
        /// </summary>
        private void fill_tube(Tube tube, SkeletonPoint first_point)
        {
            SkeletonPoint p = first_point;
            for (int i = 0; i < MAX_ITER; i++)
            {
                tube.add_point(p);
                // A marked point is a junction or pixel already owned by another walk; the tube
                // ends on it and it becomes the end branch.
                if (p.IsMarked)
                {
                    break;
                }
                p.mark();
                List<SkeletonPoint> neighbors = this.neighbor_points(p);
                List<SkeletonPoint> unmarked_neighbor = neighbors.Where(p => !p.IsMarked).ToList();
                // One unmarked neighbour means the chain continues; two or more fall through to
                // the last branch and stop at a junction.
                if (unmarked_neighbor.Count == 1)
                {
                    p = unmarked_neighbor.ElementAt(0);
                }
                else if (unmarked_neighbor.Count == 0 && neighbors.Count > 1)
                {
                    // With no unmarked neighbours, step to a neighbour outside this tube so the
                    // tube closes onto an already traced pixel, which the next pass adds and stops
                    // on; if every neighbour is in the tube, the walk ends.
                    List<SkeletonPoint> my_points = neighbors.Where(p => !tube.is_my_point(p)).ToList();
                    if (my_points.Count == 0)
                    {
                        break;
                    }
                    p = my_points.ElementAt(0);
                }
                else
                {
                    break;
                }
            }
        }

        private List<SkeletonPoint> neighbor_points(SkeletonPoint cur_p)
        {
            // Each call scans every point, so tracing grows with the square of the pixel count.
            List<SkeletonPoint> lateral_points = this.SkeletonPoints.Where(p => Math.Abs(p.X - cur_p.X) + Math.Abs(p.Y - cur_p.Y) == 1).ToList();
            List<SkeletonPoint> diagonal_points = this.SkeletonPoints.Where(p => Math.Abs(p.X - cur_p.X) == 1 && Math.Abs(p.Y - cur_p.Y) == 1).ToList();
            List<SkeletonPoint> resultant = new List<SkeletonPoint>();
            resultant.AddRange(lateral_points);

            // A diagonal is dropped when a lateral neighbour shares its X or Y: at (5,5) with
            // (6,5) present, (6,6) and (6,4) are dropped because they are reachable through (6,5).
            foreach (SkeletonPoint bp in diagonal_points)
            {
                if (lateral_points.Where(lp => lp.X == bp.X || lp.Y == bp.Y).ToList().Count == 0)
                {
                    resultant.Add(bp);
                }
            }

            // Sorting by X+Y makes fill_tube's fallback pick the neighbour nearest the top-left.
            resultant = resultant.OrderBy(p => p.Y + p.X).ToList();
            return resultant;
        }

        /// <summary>
        /// Truncated integer mean of each tube's pixels, end pixels included: (1,1), (2,1), (4,1)
        /// give (2,1).
        /// </summary>
        public List<System.Drawing.Point> get_tubesCenters()
        {
            List<System.Drawing.Point> resultant = new List<System.Drawing.Point>();
            foreach (Tube t in this.Tubes)
            {
                var avg_x = 0;
                var avg_y = 0;

                foreach (SkeletonPoint p in t.Points)
                {
                    avg_x += p.X;
                    avg_y += p.Y;
                }

                avg_x = avg_x / t.Points.Count;
                avg_y = avg_y / t.Points.Count;
                resultant.Add(new System.Drawing.Point(avg_x, avg_y));
            }

            return resultant;
        }

        /// <summary>
        /// One point list per tube, in traced order from start branch to end branch.
        /// </summary>
        public List<List<System.Drawing.Point>> get_tubes()
        {
            List<List<System.Drawing.Point>> resultant = new List<List<System.Drawing.Point>>();
            foreach (Tube t in this.Tubes)
            {
                List<System.Drawing.Point> points = new List<System.Drawing.Point>();
                foreach (SkeletonPoint p in t.Points)
                {
                    points.Add(new System.Drawing.Point(p.X, p.Y));
                }
                resultant.Add(points);
            }

            return resultant;
        }

        /// <summary>
        /// Keeps only junctions (more than two tubes) and, in creation order, skips any within
        /// minDistance of one already kept, so a cluster of nearby junction pixels reports only its
        /// first.
        /// </summary>
        public List<System.Drawing.Point> get_branches(int minDistance)
        {
            List<System.Drawing.Point> resultant = new List<System.Drawing.Point>();
            foreach (Branch b in this.Branches)
            {
                System.Drawing.Point p = new System.Drawing.Point(b.X, b.Y);
                bool pointExists = false;

                foreach (System.Drawing.Point e in resultant)
                {
                    if (Distance(p, e) < minDistance)
                    {
                        pointExists = true;
                        break;
                    }
                }

                if (!pointExists && b.Tubes.Count > 2)
                {
                    resultant.Add(new System.Drawing.Point(b.X, b.Y));
                }
            }

            return resultant;
        }

        private double Distance(System.Drawing.Point a, System.Drawing.Point b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>
        /// Removes tubes shorter than min_length whose end branch holds at most this tube, i.e.
        /// dead-end spurs. Iterating backwards keeps indices valid after removal. Branches stay in
        /// Branches, and a tube that becomes a dead end through a removal is not rechecked in the
        /// same call.
        /// </summary>
        public void remove_terminal_tubes(int min_length)
        {
            for (int i = this.Tubes.Count - 1; i >= 0; i--)
            {
                Tube t = this.Tubes[i];

                if (t.Points.Count < min_length && t.EndBranch != null && t.EndBranch.Tubes.Count < 2 && t.StartBranch != null)
                {
                    t.StartBranch.Tubes.Remove(t);
                    t.EndBranch.Tubes.Remove(t);
                    this.Tubes.Remove(t);
                }
            }
        }

        /// <summary>
        /// Counts each tube's interior pixels, excluding the two end pixels that are branch nodes,
        /// plus one per branch, so shared junction pixels count once. For the straight run A..E:
        /// 5-2 plus two branches gives 5.
        /// </summary>
        public int getTotalTubeLength()
        {
            int total = 0;
            for (int i = this.Tubes.Count - 1; i >= 0; i--)
            {
                Tube t = this.Tubes[i];
                if (t.Points.Count > 2) total += t.Points.Count - 2;
            }
            total += this.Branches.Count;
            return total;
        }

        /// <summary>
        /// Includes both end pixels, unlike the per-tube count in getTotalTubeLength.
        /// </summary>
        public int getTubeLength(Tube t)
        {
            return t.Points.Count;
        }

    }
}
