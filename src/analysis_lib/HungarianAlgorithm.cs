/*
 * Solves the rectangular track-to-detection assignment problem by minimising total cost.
 * FindAssignment pads the cost matrix to a square, runs a Hungarian solver with row and column
 * potentials, and maps padded matches back to -1. When there are at least as many detections as
 * tracks, every track gets a real detection, because there is no cost threshold here.
 */
using System;
using System.Linq;

namespace vellefen
{
    public static class HungarianAlgorithm
    {
        public static int[] FindAssignment(float[,] costs)
        {
            int numTracks = costs.GetLength(0);
            int numDetections = costs.GetLength(1);

            // Filled with -1 first, so an empty matrix returns "unassigned" for every track.
            int[] assignment = new int[numTracks];
            for (int i = 0; i < numTracks; i++)
                assignment[i] = -1;

            if (numTracks == 0 || numDetections == 0)
                return assignment;

            // Padding uses 1e9 for dummy rows and columns. With 3 tracks and 2 detections, n=3 and
            // one track is matched to dummy column 2.
            int n = Math.Max(numTracks, numDetections);
            double[,] costMatrix = new double[n, n];

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    if (i < numTracks && j < numDetections)
                    {
                        costMatrix[i, j] = costs[i, j];
                    }
                    else
                    {
                        costMatrix[i, j] = 1e9;
                    }
                }
            }

            int[] result = Solve(costMatrix);

            for (int i = 0; i < numTracks; i++)
            {
                // A column index at or beyond numDetections is a dummy, so that track stays
                // unassigned.
                if (result[i] < numDetections)
                {
                    assignment[i] = result[i];
                }
                else
                {
                    assignment[i] = -1;
                }
            }

            return assignment;
        }

        /// <summary>
        /// Works with 1-based indices: column 0 is a sentinel, p[j] is the row matched to column j
        /// (0 for none), and way[j] is the previous column on the current augmenting path.
        /// </summary>
        private static int[] Solve(double[,] costMatrix)
        {
            int n = costMatrix.GetLength(0);
            double[] u = new double[n + 1];
            double[] v = new double[n + 1];
            int[] p = new int[n + 1];
            int[] way = new int[n + 1];

            for (int i = 1; i <= n; i++)
            {
                // Each new row is placed on the sentinel column and then augmented in until it
                // reaches a free column.
                p[0] = i;
                int j0 = 0;
                double[] minv = new double[n + 1];
                bool[] used = new bool[n + 1];

                for (int k = 0; k <= n; k++)
                {
                    minv[k] = double.MaxValue;
                    used[k] = false;
                }

                do
                {
                    used[j0] = true;
                    int i0 = p[j0];
                    double delta = double.MaxValue;
                    int j1 = 0;

                    for (int j = 1; j <= n; j++)
                    {
                        if (!used[j])
                        {
                            // Reduced cost under the current potentials; minv keeps the smallest
                            // of these per column over the rows visited so far.
                            double cur = costMatrix[i0 - 1, j - 1] - u[i0] - v[j];
                            if (cur < minv[j])
                            {
                                minv[j] = cur;
                                way[j] = j0;
                            }
                            if (minv[j] < delta)
                            {
                                delta = minv[j];
                                j1 = j;
                            }
                        }
                    }

                    // Shifting potentials by the smallest reduced cost makes at least one more
                    // column tight without breaking the existing matches.
                    for (int k = 0; k <= n; k++)
                    {
                        if (used[k])
                        {
                            u[p[k]] += delta;
                            v[k] -= delta;
                        }
                        else
                        {
                            minv[k] -= delta;
                        }
                    }

                    j0 = j1;
                } while (p[j0] != 0);

                // Walks back along way, moving each matched row one column along the path, which
                // adds one match in total.
                do
                {
                    int j1 = way[j0];
                    p[j0] = p[j1];
                    j0 = j1;
                } while (j0 != 0);
            }

            int[] result = new int[n];
            // Inverts p into a row-to-column array with 0-based indices.
            for (int j = 1; j <= n; j++)
            {
                if (p[j] != 0)
                {
                    result[p[j] - 1] = j - 1;
                }
            }

            return result;
        }
    }
}
