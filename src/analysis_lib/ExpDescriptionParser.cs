/*
 * Reads settings out of a free-form experiment description in which '#' separates lines, ','
 * separates settings on a line and '=' separates key from value. Each static getter rescans the
 * whole string on every call, so there is no shared state and no call order. Where a key repeats,
 * the last valid occurrence wins. The scalar getters return a fallback (0, -1, false or an empty
 * string) for missing or unparsable values. getSpheroids turns well lines into Spheroid records
 * keyed by an integer, which the getSpheroid overloads and isSpheroidHasWellName then query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace vellefen
{
    public class ExpDescriptionParser
    {
        /// <summary>
        /// One well's circle as read by getSpheroids: ID is the dictionary key it is stored under,
        /// X and Y are the integer center, and Radius is the parsed r value; WellName stays empty
        /// when the line had no wellName key.
        /// </summary>
        public class Spheroid
        {
            public int ID;
            public int X;
            public int Y;
            public float Radius;
            public string WellName = String.Empty;
        }

        /// <summary>
        /// Key names meant for the limitName argument of ChartLimit; that method lowercases both
        /// sides, so the mixed case here does not matter.
        /// </summary>
        public static string CHART_LIMIT_X_AXIS = "maxXAxis";
        public static string CHART_LIMIT_Y_AXIS = "maxYAxis";
        public static string CHART_LIMIT_RADIUS = "maxRadius";

        /// <summary>
        /// Collects a value from every '#'-separated line that begins with TREATMENT_GROUP,
        /// ignoring case and leading spaces, trimmed and uppercased, in order, with duplicates
        /// kept. The whole line is split on '=', so it must hold exactly one '='; "treatment_group
        /// = ctrl " gives "CTRL", while "TREATMENT_GROUP=A,chart=x" has three parts and is skipped.
        /// </summary>
        public static List<string> TreatmentGroups(string description)
        {
            List<string> groups = new List<string>();
            string[] lines = description.Split('#');
            if (lines.Length > 0)
            {
                foreach (string line in lines)
                {
                    if (line.Trim().ToUpper().StartsWith("TREATMENT_GROUP"))
                    {
                        string[] parts = line.Split('=');
                        if (parts.Count() == 2)
                        {
                            groups.Add(parts[1].Trim().ToUpper());
                        }
                    }
                }
            }
            return groups;
        }

        /// <summary>
        /// Finds a numeric limit for a chart whose title contains a chart= value. On each line a
        /// limit key counts only after a chart key on that line has matched, and the last such
        /// value across all lines wins. Example: "chart=Speed,maxYAxis=12.5#chart=Area,maxYAxis=3"
        /// with title "Mean Speed" and limitName "maxYAxis" sets limit to 12.5 and returns true.
        /// </summary>
        public static bool ChartLimit(string description, string chartTitle, string limitName, out float limit)
        {
            string chart = "";
            string limitString = "";
            limit = 0;
            string[] lines = description.Split('#');
            if (lines.Length > 0)
            {
                foreach (string line in lines)
                {
                    // Reset for each line, so a chart key on one line never unlocks limits on the
                    // next; a later non-matching chart key on the same line leaves it set.
                    bool lastChart = false;
                    string[] settings = line.Split(',');
                    foreach (string s in settings)
                    {
                        string[] parts = s.Split('=');
                        if (parts.Count() == 2)
                        {
                            if (parts[0].Trim().ToLower() == "chart")
                            {
                                chart = parts[1].Trim();
                                // Substring test, case-sensitive, so an empty chart= value matches
                                // every title.
                                if (chartTitle.Contains(chart)) lastChart = true;
                            }
                            if (lastChart == true && parts[0].Trim().ToLower() == limitName.ToLower())
                            {
                                limitString = parts[1].Trim();
                            }
                        }
                    }
                }
            }
            // With no match limitString stays empty, which float.Parse rejects; the catch then
            // leaves the result false and limit at 0. Invariant culture means the value needs a
            // '.' decimal point.
            bool returnResult = false;
            try
            {
                limit = (float)float.Parse(limitString, CultureInfo.InvariantCulture);
                returnResult = true;
            }
            catch { }
            return returnResult;
        }

        /// <summary>
        /// Returns the last CONTRAST_FACTOR value in any comma-separated setting, with the key
        /// compared without case; returns 0 when the key is absent or its value is not a float in
        /// invariant format.
        /// </summary>
        public static float ContrastFactor(string description)
        {
            string result = "";
            string[] lines = description.Split('#');
            if (lines.Length > 0)
            {
                foreach (string line in lines)
                {
                    string[] settings = line.Split(',');
                    foreach (string s in settings)
                    {
                        string[] parts = s.Split('=');
                        if (parts.Count() == 2)
                        {
                            if(parts[0].Trim().ToUpper() == "CONTRAST_FACTOR")
                            {
                                result = parts[1].Trim();
                            }
                        }
                    }
                }
            }
            try
            {
                return float.Parse(result, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Returns the trimmed text of the last T-CELL setting, unparsed, or an empty string when
        /// there is none.
        /// </summary>
        public static string TCellColor(string description)
        {
            string result = "";
            string[] lines = description.Split('#');
            if (lines.Length > 0)
            {
                foreach (string line in lines)
                {
                    string[] settings = line.Split(',');
                    foreach (string s in settings)
                    {
                        string[] parts = s.Split('=');
                        if (parts.Count() == 2)
                        {
                            if (parts[0].Trim().ToUpper() == "T-CELL")
                            {
                                result = parts[1].Trim();
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same scan as TCellColor for the PATHOGEN key; the value comes back as written, only
        /// trimmed.
        /// </summary>
        public static string PathogenCellColor(string description)
        {
            string result = "";
            string[] lines = description.Split('#');
            if (lines.Length > 0)
            {
                foreach (string line in lines)
                {
                    string[] settings = line.Split(',');
                    foreach (string s in settings)
                    {
                        string[] parts = s.Split('=');
                        if (parts.Count() == 2)
                        {
                            if (parts[0].Trim().ToUpper() == "PATHOGEN")
                            {
                                result = parts[1].Trim();
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads GAP_RADIUS as a whole number; -1 means absent or unparsable, and "12.5" is
        /// unparsable because int.Parse accepts no decimal point.
        /// </summary>
        public static int GapRadius(string description)
        {
            string result = "";
            string[] lines = description.Split('#');
            if (lines.Length > 0)
            {
                foreach (string line in lines)
                {
                    string[] settings = line.Split(',');
                    foreach (string s in settings)
                    {
                        string[] parts = s.Split('=');
                        if (parts.Count() == 2)
                        {
                            if (parts[0].Trim().ToUpper() == "GAP_RADIUS")
                            {
                                result = parts[1].Trim();
                            }
                        }
                    }
                }
            }
            try
            {
                return int.Parse(result, CultureInfo.InvariantCulture);
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Reads REDUCE_GAP_NOISE as a float and falls back to 0, so a missing key and an explicit
        /// 0 look the same to callers.
        /// </summary>
        public static float ReduceGapNoise(string description)
        {
            string result = "";
            string[] lines = description.Split('#');
            if (lines.Length > 0)
            {
                foreach (string line in lines)
                {
                    string[] settings = line.Split(',');
                    foreach (string s in settings)
                    {
                        string[] parts = s.Split('=');
                        if (parts.Count() == 2)
                        {
                            if (parts[0].Trim().ToUpper() == "REDUCE_GAP_NOISE")
                            {
                                result = parts[1].Trim();
                            }
                        }
                    }
                }
            }
            try
            {
                return float.Parse(result, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Acts as a bare flag: any line that starts with the key, ignoring case, returns true, so
        /// "DONT_AGGREGATE_Z_STACK=false" still yields true.
        /// </summary>
        public static bool DontAggregateZStack(string description)
        {
            string[] lines = description.Split('#');
            if (lines.Length > 0)
            {
                foreach (string line in lines)
                {
                    if (line.Trim().ToUpper().StartsWith("DONT_AGGREGATE_Z_STACK"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks only at the first entry in the dictionary's enumeration order; an empty dictionary
        /// makes First throw InvalidOperationException.
        /// </summary>
        public static bool isSpheroidHasWellName(Dictionary<int, Spheroid> spheroids)
        {
            return (spheroids.First().Value.WellName != "");
        }
        /// <summary>
        /// Linear scan that returns the first spheroid whose WellName equals the argument exactly,
        /// case and spaces included; getSpheroids stores names untrimmed, so "wellName= B2" will
        /// not match "B2".
        /// </summary>
        public static Spheroid? getSpheroid(string wellName, Dictionary<int, Spheroid>spheroids)
        {
            foreach (var spheroid in spheroids)
            {
                if (spheroid.Value.WellName == wellName)
                    return spheroid.Value;
            }
            return null;
        }
        /// <summary>
        /// Looks up by the dictionary key, which is the ID that getSpheroids assigned, not a list
        /// position; returns null when the key is absent.
        /// </summary>
        public static Spheroid? getSpheroid(int number, Dictionary<int, Spheroid> spheroids)
        {
            if (spheroids.ContainsKey(number))
            {
                return spheroids[number];
            }
            return null;
        }

        /// <summary>
        /// Entries are keyed by well number. Well and center values go through Convert.ToInt32, so
        /// "centerX=824.5" fails to parse and that line is dropped.
        /// </summary>
        public static Dictionary<int, Spheroid> getSpheroids(string description)
        {
            Dictionary<int, Spheroid> result = new Dictionary<int, Spheroid>();
            string[] lines = description.Split('#');
            // count lives outside the line loop, so a line without a well key continues numbering
            // from the previous line's value.
            int count = 0;
            foreach (string line in lines)
            {
                // -1 marks a field not yet seen on this line, so a real coordinate or radius of -1
                // cannot be told apart and the line is skipped.
                string name = "";
                int id = -1;
                int x = -1;
                int y = -1;
                float r = -1;
                // The prefix test also accepts lines that begin with wellName.
                if (line.Trim().ToLower().StartsWith("well") && line.ToLower().Contains("centerx")) // well=0,wellName=be,centerX=824,centerY=854,r=149
                {
                    string[] parts = line.Split(',');
                    foreach (string part in parts)
                    {
                        string[] subParts = part.Split('=');
                        try
                        {
                            if (subParts.Count() == 2)
                            {
                                if (subParts[0].Trim().ToLower() == "wellname")
                                {
                                    name = subParts[1];
                                    // Key order on the line shapes the ID: in the sample line
                                    // above, well=0 sets count to 0 and the following wellName
                                    // raises it to 1, so that spheroid is stored under key 1.
                                    count++;
                                }
                                else if (subParts[0].Trim().ToLower() == "well")
                                {
                                    count = Convert.ToInt32(subParts[1]);
                                }
                                else if (subParts[0].Trim().ToLower() == "centerx")
                                {
                                    x = Convert.ToInt32(subParts[1]);
                                }
                                else if (subParts[0].Trim().ToLower() == "centery")
                                {
                                    y = Convert.ToInt32(subParts[1]);
                                }
                                else if (subParts[0].Trim().ToLower() == "r")
                                {
                                    r = float.Parse(subParts[1], CultureInfo.InvariantCulture);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A bad value is logged, its field keeps -1 or its earlier value, and
                            // the rest of the line is still read.
                            Console.WriteLine($"Error parsing spheroid data: {e.Message} in {line} for {subParts[0]} = {subParts[1]}"); ;
                        }
                    }
                }
                // Requires a name or a positive count plus all three numbers; a well=0 line with
                // no wellName has count 0 and an empty name, so it is dropped.
                if ((name.Length > 0 || count > 0) && x != -1 && y != -1 && r != -1)
                {

                    Spheroid spheroid = new Spheroid() { WellName = name, ID = count, X = x, Y = y, Radius = r };
                    try
                    {
                        // Dictionary.Add throws on a repeated key, so a second spheroid with the
                        // same ID is logged and discarded and the first one stays.
                        result.Add(count, spheroid);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Error adding spheroid: {e.Message} for well {count} at ({x}, {y}) with radius {r} and well name '{name}'");
                    }
                }
            }
            return result;
        }
    }
}
