/*
 * Extends a cytotoxicity track recording with calcium-response totals, per-time arrays and
 * histogram fields, and reloads its Data from an XML tracking file after the base open step.
 */
using vellefen;
using System;

namespace vellefen
{
    public class CRN1Recording : CytotoxicityTrackRecording
    {
        public double TotalCaliumReponse;
        public double TotalCaliumReponseInProxcimity;
        public double[] TotalCaliumReponseInProxcimityTime;
        public double[] TotalCaliumReponseInProxcimityTimeCellCount;
        public double Total1stDerivativeCaliumReponse;
        public double TCellsAboveAverageIntensity;
        public double[] TCellsAboveAverageIntensityTime;
        public double[] ProxcimityCorrelation;
        public double[] CalciumResponseHistogram;
        public double[] CalciumResponseHistogramBinValues;
        public double CalciumResponseHistogramUpperValueSum;
        public override void OpenXMLDoc(string path)
        {
            base.OpenXMLDoc(path);
            // A load failure is written to the console and not rethrown, so Data keeps its earlier
            // value.
            try
            {
                Data = XMLChemotaxisTrackingFile.Load(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine("XML parse exception for {0}", path);
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Copies only three scalar totals beyond the base copy, so every array field stays null
        /// and TCellsAboveAverageIntensity and CalciumResponseHistogramUpperValueSum stay zero in
        /// the new object.
        /// </summary>
        public CRN1Recording(CRN1Recording rhs) : base(rhs)
        {
            TotalCaliumReponse = rhs.TotalCaliumReponse;
            TotalCaliumReponseInProxcimity = rhs.TotalCaliumReponseInProxcimity;
            Total1stDerivativeCaliumReponse = rhs.Total1stDerivativeCaliumReponse;
        }
        public CRN1Recording() : base() { }
    }
}
