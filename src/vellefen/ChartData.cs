/*
 * Holds chart input as named series of points plus optional category labels, with switches that
 * choose which series or points are shown. The same three-way MAKE_VISIBLE choice works at two
 * levels: ChartData toggles whole series and ChartDataSeries toggles its own points, and each
 * level sets only its own Visible flags.
 */
using System.Collections.Generic;

namespace vellefen
{
    public class ChartData
    {
        public List<string> Categories { get; set; }
        public List<ChartDataSeries> Series { get; set; }

        /// <summary>
        /// ALL shows every item, FIRST_ELEMENT shows only index 0 and hides the rest, and NONE
        /// hides everything.
        /// </summary>
        public enum MAKE_VISIBLE
        {
            ALL,
            FIRST_ELEMENT,
            NONE
        };

        /// <summary>
        /// Changes only each series' Visible flag and leaves point flags as they are. With three
        /// series, FIRST_ELEMENT keeps series 0 visible and hides 1 and 2; with no series it does
        /// nothing. Values outside the enum reach default and change nothing. A null Series throws
        /// in the ALL case.
        /// </summary>
        public void SetDataSeriesVisible(MAKE_VISIBLE visible)
        {
            switch (visible)
            {
                default:
                    break;
                case MAKE_VISIBLE.ALL:
                    {
                        foreach (var s in Series)
                            s.Visible = true;
                    }
                    break;
                case MAKE_VISIBLE.FIRST_ELEMENT:
                    {
                        if (Series.Count > 0)
                            Series[0].Visible = true;
                        for (int i = 1; i < Series.Count; i ++)
                            Series[i].Visible = false;
                    }
                    break;
                case MAKE_VISIBLE.NONE:
                    {
                        for (int i = 0; i < Series.Count; i++)
                            Series[i].Visible = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Series is stored as given. A null categories argument becomes a new empty list, so
        /// Categories is never null right after construction.
        /// </summary>
        public ChartData(List<ChartDataSeries> series, List<string> categories=null)
        {
            Series = series;
            if(categories == null)
            {
                Categories = new List<string>();
            }
            else
            {
                Categories = categories;
            }
        }

        /// <summary>
        /// All coordinates and YError start at 0, and points start visible.
        /// </summary>
        public class ChartDataPoint
        {
            public double X=0.0;
            public double Y=0.0;
            public double Z=0.0;
            public string Name=null;
            public double YError=0.0;
            public bool Visible = true;
        }

        public class ChartDataSeries
        {
            public ChartDataPoint[] DataPoints;
            public ChartDataPoint[] Stddev;
            public string Name;

            /// <summary>
            /// Applies the same rules as SetDataSeriesVisible to DataPoints only; the Stddev array
            /// is left untouched.
            /// </summary>
            public void SetDataPointsVisible(MAKE_VISIBLE visible)
            {
                switch (visible)
                {
                    default:
                        break;
                    case MAKE_VISIBLE.ALL:
                        {
                            foreach (var s in DataPoints)
                                s.Visible = true;
                        }
                        break;
                    case MAKE_VISIBLE.FIRST_ELEMENT:
                        {
                            if (DataPoints.Length > 0)
                                DataPoints[0].Visible = true;
                            for (int i=1; i<DataPoints.Length; i++)
                                DataPoints[i].Visible = false;
                        }
                        break;
                    case MAKE_VISIBLE.NONE:
                        {
                            foreach (var d in DataPoints)
                                d.Visible = false;
                        }
                        break;
                }
            }

            /// <summary>
            /// A series starts visible until one of the switches clears this flag.
            /// </summary>
            public bool Visible = true;
        }
    }
}
