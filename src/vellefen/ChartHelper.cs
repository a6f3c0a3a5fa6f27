/*
 * String extension that lowercases text, then title-cases it by current-culture rules.
 */
using System;

namespace vellefen
{
    public static class ChartHelper
    {
        public static string ToTitleCase(this string title)
        {
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(title.ToLower());
        }
    }

}
