namespace vellefen
{
	using System;
	using System.IO;
	using System.Text;
	using System.Collections.Generic;
	using System.Linq;
	using System.Diagnostics;
	using System.Drawing;
	using MathNet.Numerics;
	using MathNet.Numerics.Interpolation;
	using MathNet.Numerics.LinearAlgebra;
	using MathNet.Numerics.LinearAlgebra.Double;
	using MathNet.Numerics.Statistics;

	/// <summary>
	/// WoundHealingReport handles creation of the Wound Healing Experiment Report.
	/// </summary>
	public class WoundHealingReport : GenericReport
	{
		protected int LinearFitMaxFrames {get; private set;}
		protected bool GapClosureSpeedUntilLast { get; private set; }

		/// <summary>
		/// WellAnalysisData contains the analysis data of the wells involved in the wound healing analysis.  
		/// A collection of Recording objects, one for each well.  See WoundHealingTrackRecording and
		/// its base classes for details of what's in a recording.
		/// </summary>
		protected List<TrackRecording> WellAnalysisData { get; set; } = new List<TrackRecording>();

		public WoundHealingReport(ExperimentSettings expSet) : base(expSet)
		{
			Name = "Wound Healing Assay Report";
			WellImagesFiles = new Dictionary<string, string>();
		}

		/// <summary>
		/// Process explicit report control parameters from the experiment description.
		/// See derived classes for actual parameter handling.
		/// </summary>
		protected override void ProcessExperimentParameters()
		{
			base.ProcessExperimentParameters();

			// Keywords are matched against the upper-cased description, so they are found in any
			// letter case.
			var description = ExperimentSet.Description.ToUpper();

			GapClosureSpeedUntilLast = description.Contains("REPORT-GAP-CLOSURE-SPEED-UNTIL-LAST");

			if (description.Contains("REPORT-LINEAR-FIT-MAX-FRAMES"))
			{
				var statements = description.Split('#');
				foreach (var statement in statements)
				{
					if (statement.Contains("REPORT-LINEAR-FIT-MAX-FRAMES"))
					{
						var temp = statement.Split('=');
						if (temp.Length == 2)
						{
							// The text after '=' must parse as an integer, or Int32.Parse throws.
							// For example, the statement "REPORT-LINEAR-FIT-MAX-FRAMES=5" between
							// '#' separators yields 5. A statement containing more than one '=' is
							// ignored, and if several statements match, the last one wins.
							LinearFitMaxFrames = Int32.Parse(temp[1]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Load the track file and parse the xml document, loading it into the analysis data manager.
		/// </summary>
		protected override void OpenAllTrackFiles()
		{
			try
			{
				// Load and parse all valid well track files
				foreach (var wellSetting in ExperimentSet.WellSettings)
				{
					// pull the filename out
					string fileName = wellSetting.OutputXmlPath;
					// The well name is the part of the output path after the last directory
					// separator.
					string wellName = fileName.Substring(fileName.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);

					WoundHealingTrackRecording woundRecording = new WoundHealingTrackRecording() { WellName = wellName, WellId = wellSetting.Id };
					woundRecording.OpenXMLDoc(fileName);

					SceneSettings scene = new SceneSettings();
					// The scene links the well settings to the recording just opened.
					wellSetting.Scenes.Add(scene);
					scene.Recording = woundRecording;
					WellAnalysisData.Add(woundRecording);

					XMLAngiogenesisTrackingFile settings = woundRecording.Data as XMLAngiogenesisTrackingFile;
					if (settings != null)
					{
						// The recording stores pixels per micron, the inverse of the file's
						// microns per pixel.
						woundRecording.PixelResolutionPixeslPerMicron = 1.0 / settings.Recording.MicronsPerPixel;
					}
				}
			}
			catch (Exception ex)
			{   // grab up and eat any exceptions from opening bad or empty XML files
				// An exception ends the loading loop. Wells opened before the failure stay in
				// WellAnalysisData; later wells are not loaded.
				Console.WriteLine("Error opening XML files: " + ex.Message);
			}
		}

		/// <summary>
		/// Extract all relevant metrics from the well analysis data
		/// </summary>
		/// <param name="wellAnalysisData"></param>
		private void ExtractMetrics(List<TrackRecording> wellAnalysisData)
		{
			int validTimeData = 0;

			// Find closure area in micrometers at first frame of each well, then calculate gap closure percentage for each frame of well
			// Time-lapse data is frame 2 onward, not-time-lapse is frame 0
			for (int wellIndex = 0; wellIndex < wellAnalysisData.Count; wellIndex++)
			{
				// Recordings of another type, or with no frames, are skipped and keep whatever
				// values they were loaded with.
				XMLWoundHealingTrackingFile wellData = wellAnalysisData[wellIndex].Data as XMLWoundHealingTrackingFile;
				if (wellData == null)
				{
					continue;
				}

				// Skip invalid recordings
				if (wellData.Recording.Frames.Count() == 0)
				{
					continue;
				}

				if (wellData.Recording.Frames.Count() > 1)
				{
					validTimeData++;
				}

				XMLWoundHealingTrackingFile.Frame firstFrame = wellData.Recording.Frames[0];
				var gapStart = firstFrame.gapUncoveredAreaMicrons;
				if (gapStart > 0)
				{
					for (int frameIndex = 0; frameIndex < wellData.Recording.Frames.Count(); frameIndex++)
					{
						// The percent closed is taken relative to frame 0. For example, a start of
						// 1000 µm² and 250 µm² open now gives 75%. When the start area is 0 or
						// less, the percentages are left as loaded.
						wellData.Recording.Frames[frameIndex].gapClosedPercent = 100.0 * (gapStart - wellData.Recording.Frames[frameIndex].gapUncoveredAreaMicrons) / gapStart;
					}
				}

				// Do stuff that requires interpolation (for things like differentiation) only in the time-lapse case
				if (wellData.Recording.Frames.Count() > 1)
				{
					var xData = new double[wellData.Recording.Frames.Count()];
					var yData = new double[wellData.Recording.Frames.Count()];
					for (int dataIndex = 0; dataIndex < wellData.Recording.Frames.Count(); dataIndex++)
					{
						// x is in seconds and uses the experiment-wide SecondsPerFrame, not the
						// recording's own interval.
						xData[dataIndex] = dataIndex * this.ExperimentSet.SecondsPerFrame;
						yData[dataIndex] = wellData.Recording.Frames[dataIndex].gapClosedPercent;
					}

					var yVector = DenseVector.OfArray(xData);
					var rVector = DenseVector.OfArray(yData);

					var cs = CubicSpline.InterpolateNatural(yVector, rVector);

					// Calculate first derivative for each point
					var dVector = new MathNet.Numerics.LinearAlgebra.Double.DenseVector(yVector.Count);
					for (int i = 0; i < dVector.Count(); i++)
					{
						dVector[i] = cs.Differentiate(yVector[i]);
					}

					var fitIndices = new List<double>();

					// Only use N frames if the actual number of seconds in the recording exceeds N.
					// otherwise we use the actual number of frames available.
					var numLinFitFrames = LinearFitMaxFrames > 0 && LinearFitMaxFrames < dVector.Count() ? LinearFitMaxFrames : dVector.Count();

					// To improve on 'first point that reached a speed of 80% of the maximum speed'
					if (numLinFitFrames < dVector.Count())
					{
						// Sort copy of derivative vector
						var sortedVector = MathNet.Numerics.LinearAlgebra.Double.DenseVector.OfVector(dVector);
						// The comparer sorts in descending order, so position N-1 holds the Nth
						// largest derivative.
						Sorting.Sort(sortedVector, Comparer<double>.Create((x, y) => x > y ? -1 
							: x < y ? 1
							: 0));

						// Find elements in the first N frames with a speed that is at least the Nth fastest of the sorted vector.
						// Generally, this will be in the N-2 fastest frames, but in some cases there will be more than
						// N frames in the fasttest speed. We do it this way to avoid excessive the filtering work.
						int maxSpeedFrameCountIndex = Math.Min(numLinFitFrames, dVector.Count()) - 1;
						// This is the speed threshold. Ties with the Nth value are all kept, so
						// fitIndices can hold more than N frame indices.
						double minSpeedMaxFrame = sortedVector[maxSpeedFrameCountIndex];

						for (int speedIndex = 0; speedIndex < dVector.Count(); speedIndex++)
						{
							// If we're in the first N speeds get this index
							if (dVector[speedIndex] >= minSpeedMaxFrame)
							{
								fitIndices.Add(speedIndex);
							}
						}

						// Now get a median value and find later index near the point we just found
						var middleIndex = Statistics.Median(fitIndices);
						for (int indicesIndex = 0; indicesIndex < fitIndices.Count; indicesIndex++)
						{
							if (fitIndices[indicesIndex] > middleIndex)
							{
								fitIndices.Insert(indicesIndex, Math.Floor(middleIndex));
								break;
							}
						}
					}
					else
					{
						// there are fewer datapoints than the max so we just use them all
						for (int speedIndex = 0; speedIndex < dVector.Count(); speedIndex++)
						{
							fitIndices.Add(speedIndex);
						}
					}

					// Re-key interpolation spline on new data
					yVector = DenseVector.OfArray(Enumerable.Range(0, fitIndices.Count).Select(Convert.ToDouble).ToArray());
					rVector = DenseVector.OfArray(fitIndices.ToArray());
					cs = CubicSpline.InterpolateNatural(yVector, rVector);

					// Calculate 1st derivative for each point
					var ddVector = new MathNet.Numerics.LinearAlgebra.Double.DenseVector(yVector.Count);
					for (int i = 0; i < ddVector.Count(); i++)
					{
						ddVector[i] = cs.Differentiate(yVector[i]);
					}

					//Find peak speed index
					double peakSize = 6;
					int positionCount = 0;
					for (int i = 0; i < ddVector.Count(); i++)
					{
						if (ddVector[i] >= peakSize)
						{
							// positionCount tracks the position in the shrinking list, while i
							// keeps walking the unshrunk ddVector. For example, with derivatives
							// 1,7,1 only the second entry is removed.
							fitIndices.RemoveAt(positionCount);
						}
						else
						{
							positionCount++;
						}
					}

					// Use DC linear fit
					MathNet.Numerics.LinearAlgebra.Double.DenseVector regressionData
						= MathNet.Numerics.LinearAlgebra.Double.DenseVector.Create(fitIndices.Count * 2, 0.0);
					regressionData.SetSubVector(0, fitIndices.Count, DenseVector.OfArray(fitIndices.ToArray()));
					regressionData.SetSubVector(fitIndices.Count, fitIndices.Count,
						DenseVector.OfArray(fitIndices.Select(x => x < xData.Length - 1 ? x : xData.Length - 2).ToArray()).Add(1));
					// Sorting puts the regression frames in time order, so positions 0 and Count-1
					// are the earliest and latest frames. Duplicates stay.
					Sorting.Sort(regressionData);
					var xFitData = new double[regressionData.Count];
					var yFitData = new double[regressionData.Count];
					for (int index = 0; index < regressionData.Count; index++)
					{
						// The entries are whole frame numbers stored as doubles, so the conversion
						// is exact.
						var foundIndex = Convert.ToInt32(regressionData[index]);
						xFitData[index] = xData[foundIndex];
						yFitData[index] = yData[foundIndex];
					}
					// Fit.Line returns a tuple whose first item is the intercept and whose second
					// is the slope.
					var coeffs = Fit.Line(xFitData, yFitData);
					var intercept = coeffs.Item1;
					var slope = coeffs.Item2;
					for (int index = 0; index < regressionData.Count; index++)
					{
						// The fitted line is sampled at every regression x, including duplicates.
						// X stays in seconds.
						wellData.aveGapCloseSpeedLinFit.Add(new PointF(
							(float)xFitData[index], (float)(intercept + slope * xFitData[index])));
					}

					if (wellData.aveGapCloseSpeedLinFit.Count > 0)
					{
						// Convert seconds to minutes, so the speed below is in µm² per minute.
						var t0 = wellData.aveGapCloseSpeedLinFit[0].X / 60f;
						var t1 = wellData.aveGapCloseSpeedLinFit[wellData.aveGapCloseSpeedLinFit.Count - 1].X / 60f;
						var frameIndex0 = Convert.ToInt32(regressionData[0]);
						var frameIndex1 = Convert.ToInt32(regressionData[regressionData.Count - 1]);
						var area0 = wellData.Recording.Frames[frameIndex1].gapCoveredAreaMicrons
							- wellData.Recording.Frames[frameIndex0].gapCoveredAreaMicrons;
						// The speed is the covered-area gain between the first and last regression
						// frames. For example, 100 → 400 µm² over 2 → 12 min gives 300 / 10 = 30
						// µm²/min.
						wellData.aveGapCloseSpeedLinFitPerWelluM2PerMin = area0 / (t1 - t0);
					}
				}

				wellData.aveGapCloseSpeedPerWelluM2PerMin = 0.0;
				if (wellData.Recording.Frames.Count() >= 2)
				{
					int maxGapCoveredCellsIndex = 0;
					if(GapClosureSpeedUntilLast)
					{
						// We assume max occurs on last valid (non-hold-last-valid)
						// frame and use the interval until there
						maxGapCoveredCellsIndex = wellData.Recording.Frames.Count() - 1;
					}
					else
					{
						double maxGapCoveredCells = double.MinValue;
						// The search starts at frame 1, so the speed always spans at least one
						// interval. The index stays 0, and the speed stays 0, if no later frame
						// compares greater than double.MinValue.
						for (int frameIndex = 1; frameIndex < wellData.Recording.Frames.Count(); frameIndex++) // first frame isn't representative. 
						{
							XMLWoundHealingTrackingFile.Frame frame = wellData.Recording.Frames[frameIndex];
							if (frame.gapCoveredAreaMicrons > maxGapCoveredCells)
							{
								maxGapCoveredCells = frame.gapCoveredAreaMicrons;
								maxGapCoveredCellsIndex = frameIndex;
							}
						}
					}
					if (maxGapCoveredCellsIndex > 0)
					{
						// Zero-to-peak speed is covered-area gain divided by elapsed minutes. For
						// example, 200 → 800 µm² at index 4 with 30 s frames gives 600 / (120/60)
						// = 300 µm²/min.
						wellData.aveGapCloseSpeedPerWelluM2PerMin =
							(
								wellData.Recording.Frames[maxGapCoveredCellsIndex].gapCoveredAreaMicrons
								- firstFrame.gapCoveredAreaMicrons
							) / ((maxGapCoveredCellsIndex * wellData.Recording.SecondsBetweenFrames) / 60.0);
					}
				}
				// Correct initial gap area for non-timelapse, because gap ROI is for initial wound image not the first frame
				// which has increased cell count resulting in reduction if initial gap area found at first frame. We show initial gap area in metrics, and
				// metrics are for first frame. So there's a timing thing happening. Show gap area from a wound-only image instead.
				if (firstFrame.gapUncoveredAreaMicrons == 0  && wellData.Recording.Frames.Count() > 1)
				{
					// This must stay after the speed and percent steps: those already used the
					// original frame 0 through firstFrame, and only the stored frames are replaced
					// here. Frame 0 then refers to the same object as frame 1.
					wellData.Recording.Frames[0] = wellData.Recording.Frames[1];
				}
			} // for each well/recording

			// The report counts as time-lapse if any well, or group on the second call, has more
			// than one frame.
			IsTimeLapse = validTimeData > 0;
		} // ExtractMetrics

		/// <summary>
		/// Extract all relevant metrics from the well analysis data (of types XMLWoundHealingTrackingFile)
		/// </summary>
		protected override void ExtractAllMetrics()
		{
			// Order matters. Well metrics are computed first, because the groups average the
			// per-well values, including gapClosedPercent. The groups' own metrics are then
			// recomputed from those averages.
			ExtractMetrics(WellAnalysisData);
			if (TreatmentGroupDesignators.Count() > 0)
			{
				combineTreatmentGroups();
				var TreatmentGroupDataList = TreatmentGroupAnalysisData.Values.ToList();
				ExtractMetrics(TreatmentGroupDataList);
			}
		} // ExtractAllMetrics

		/// <summary>
		/// CombineTreatmentGroups aggregates each well analysis into treatment groups.
		/// For each other well that matches the group derivation, a vector addition '+=' is performed.
		/// After all of the wells are added with the += operation, each one is then divided by the number
		/// of wells in the treatment group.  Thus, the sum of values of a given row is divided by the number
		/// of wells/records in the sum.
		/// </summary>
		public virtual void combineTreatmentGroups()
		{
			TreatmentGroupAnalysisData = new Dictionary<string, TrackRecording>();

			// Create dictionary of key->List<>
			var treatmentGroupAllAnalysisData = new Dictionary<string, List<WoundHealingTrackRecording>>();
			var treatmentGroupMaxTime = new Dictionary<string, int>();
			foreach (var key in TreatmentGroupDesignators)
			{
				for (int i = 0; i < WellAnalysisData.Count; i++)
				{
					var well = WellAnalysisData[i];
					var rec = (well as WoundHealingTrackRecording);
					if (rec != null)
					{
						var data = well.Data as XMLWoundHealingTrackingFile;
						if (data != null)
						{
							var name = (rec.WellName?? string.Empty).ToUpper();
							// A well joins every group whose key equals its treatment or appears
							// in its upper-cased name, so one well can be counted in several
							// groups.
							if (rec.Treatment == key || name.Contains(key))
							{
								if (!treatmentGroupAllAnalysisData.ContainsKey(key))
								{
									treatmentGroupAllAnalysisData[key] = new List<WoundHealingTrackRecording>();
									treatmentGroupMaxTime[key] = 0;
								}
								treatmentGroupAllAnalysisData[key].Add(rec);
								treatmentGroupMaxTime[key] = Math.Max(treatmentGroupMaxTime[key], data.Recording.Frames.Count());
							}
						}
					}
				}
			}

			foreach (var d in treatmentGroupAllAnalysisData)
			{
				if (!TreatmentGroupAnalysisData.ContainsKey(d.Key))
				{
					// The group recording starts as a copy of its first well, with a fresh
					// 8-character id. Its frame list is sized to the longest well in the group.
					var recording = new WoundHealingTrackRecording(d.Value[0])
					{
						WellName = d.Key,
						WellId = System.Guid.NewGuid().ToString().Substring(0, 8),
						Frames = new WoundHealingTrackRecording.FrameInfo[treatmentGroupMaxTime[d.Key]]
											.Select(f => new WoundHealingTrackRecording.FrameInfo()).ToArray()
					};
					TreatmentGroupAnalysisData[d.Key] = recording;
				}
				var rec = TreatmentGroupAnalysisData[d.Key] as WoundHealingTrackRecording;
				if (rec != null)
				{
					rec.TotalFrames = d.Value[0].TotalFrames;
					XMLWoundHealingTrackingFile data = new XMLWoundHealingTrackingFile();
					data.Recording = new XMLWoundHealingTrackingFile.XMLRecording();
					// Averaged frames are sized by the first well's TotalFrames. Frames of longer
					// wells beyond that size are logged and skipped.
					data.Recording.Frames = new XMLWoundHealingTrackingFile.Frame[rec.TotalFrames];
					rec.Data = data;
					foreach (var well in d.Value)
					{
						var wellData = well.Data as XMLWoundHealingTrackingFile;
						if (wellData != null && rec.Frames != null)
						{
							data.Recording.MicronsPerPixel = wellData.Recording.MicronsPerPixel;
							data.Recording.SecondsBetweenFrames = wellData.Recording.SecondsBetweenFrames;
							data.Recording.TotalFrames = wellData.Recording.TotalFrames;
							data.Recording.ImageResolutionH = wellData.Recording.ImageResolutionH;
							data.Recording.ImageResolutionW = wellData.Recording.ImageResolutionW;
							for (int n = 0; n < wellData.Recording.TotalFrames; n++)
							{
								if (n >= data.Recording.Frames.Length)
								{
									Console.WriteLine("frame count mismatch totalFrames={0}, currentFrames={1}, treatment={2}, well={3}",
										wellData.Recording.TotalFrames, data.Recording.Frames.Length, d.Key, wellData.WellName);
									continue;
								}
								if (data.Recording.Frames[n] == null)
								{
									data.Recording.Frames[n] = new XMLWoundHealingTrackingFile.Frame();
								}
								if (rec.Frames[n] == null)
								{
									rec.Frames[n] = new WoundHealingTrackRecording.FrameInfo();
								}
								rec.TotalFrames = Math.Max(rec.TotalFrames, wellData.Recording.TotalFrames);
								// Values are summed here and divided by the group's well count in
								// the loop below. The divisor is the full well count, even for
								// frames that only some wells reached.
								rec.Frames[n].CellCount += wellData.Recording.Frames[n].cellCount;

								data.Recording.Frames[n].cellCount += wellData.Recording.Frames[n].cellCount;
								data.Recording.Frames[n].FrameIndex = n;
								data.Recording.Frames[n].micronsPerPix = wellData.Recording.Frames[n].micronsPerPix;
								data.Recording.Frames[n].totalArea += wellData.Recording.Frames[n].totalArea;
								data.Recording.Frames[n].totalCoveredArea += wellData.Recording.Frames[n].totalCoveredArea;
								data.Recording.Frames[n].totalUnCoveredArea += wellData.Recording.Frames[n].totalUnCoveredArea;
								data.Recording.Frames[n].gapAreaMicrons += wellData.Recording.Frames[n].gapAreaMicrons;
								data.Recording.Frames[n].gapClosedPercent += wellData.Recording.Frames[n].gapClosedPercent;
								data.Recording.Frames[n].gapCoveredAreaMicrons += wellData.Recording.Frames[n].gapCoveredAreaMicrons;
								data.Recording.Frames[n].gapUncoveredAreaMicrons += wellData.Recording.Frames[n].gapUncoveredAreaMicrons;
								data.Recording.Frames[n].percentConfluent += wellData.Recording.Frames[n].percentConfluent;

								if (data.Recording.Frames[n].totalArea > 0)
								{
									// Confluence comes from the ratio of summed areas, so the
									// later division by the well count leaves it unchanged.
									rec.Frames[n].PercentConfluent = 100.0 * data.Recording.Frames[n].totalCoveredArea / data.Recording.Frames[n].totalArea;
								}
							}
						}
					}

					// This pass turns the sums into means, with each field divided once by the
					// number of wells in the group.
					for (int n = 0; n < data.Recording.TotalFrames; n++)
					{
						if (rec.Frames == null)
						{
							break;
						}

						rec.Frames[n].CellCount /= d.Value.Count;

						if (n >= data.Recording.Frames.Length)
						{
							Console.WriteLine("frame count mismatch totalFrames={0}, currentFrames={1}, treatment={2}, well={3}",
								data.Recording.TotalFrames, data.Recording.Frames.Length, d.Key, data.WellName);
							continue;
						}
						data.Recording.Frames[n].totalArea /= d.Value.Count;
						data.Recording.Frames[n].totalCoveredArea /= d.Value.Count;
						data.Recording.Frames[n].totalUnCoveredArea /= d.Value.Count;
						data.Recording.Frames[n].gapAreaMicrons /= d.Value.Count;
						data.Recording.Frames[n].gapClosedPercent /= d.Value.Count;
						data.Recording.Frames[n].gapCoveredAreaMicrons /= d.Value.Count;
						data.Recording.Frames[n].gapUncoveredAreaMicrons /= d.Value.Count;
						data.Recording.Frames[n].percentConfluent /= d.Value.Count;
					}
				}
			} // foreach treatment group
		}

		#region Chart and Movie Creation

		/// <summary>
		/// Logic for creating individual charts for wells.
		/// It was previously replicated for both well and treatment group data sources.
		/// Now it is shared.
		/// </summary>
		/// <param name="ReportDynamicCharts"></param>
		/// <param name="WellMetricDynamicCharts"></param>
		/// <param name="wellAnalysisData"></param>
		private void CreateCharts(
			List<ChartInfo> ReportDynamicCharts,
			Dictionary<string, List<ChartInfo>> WellMetricDynamicCharts,
			List<TrackRecording> wellAnalysisData)
		{
			// Create charts
			int wellIndex = 0;
			var wellAnalysisDataOnlyData = new List<XMLWoundHealingTrackingFile>();
			foreach (WoundHealingTrackRecording wellData in wellAnalysisData)
			{
				XMLWoundHealingTrackingFile xw = wellData.Data as XMLWoundHealingTrackingFile;
				if (xw != null)
				{
					wellAnalysisDataOnlyData.Add(xw);
					xw.WellName = wellData.WellName?? string.Empty;

					// Recordings are paired with WellSettings by position. When a recording has no
					// matching entry, it is still kept for the summary charts but gets no per-well
					// charts.
					if (ExperimentSet.WellSettings == null || wellIndex >= ExperimentSet.WellSettings.Count)
					{
						// We get here on error
						wellIndex++;
						continue;
					}

					WellSettings well = ExperimentSet.WellSettings[wellIndex];
					if (!WellMetricDynamicCharts.ContainsKey(well.Id))
					{
						WellMetricDynamicCharts[well.Id] = new List<ChartInfo>();
					}

					// Well scratch open area
					List<XMLWoundHealingTrackingFile> cdl1 = new List<XMLWoundHealingTrackingFile>();
					cdl1.Add(xw);
					string TimeIntervalLabel;
					// A one-item list gives a chart with a single series for this well.
					ChartInfo chart = new ChartInfo(new ChartData(ConvertScratchAreaOverTimeToSeries(cdl1, out TimeIntervalLabel), null), $"Scratch Open Area, µm² - {xw.WellName}")
					{
						Type = ChartInfo.ChartType.Line,
						XAxisTitle = TimeIntervalLabel,
						YAxisTitle = "Open Area",
						LegendVisible = true,
						SeriesColors = CustomChartColors,
						Width = 800,
						Height = 600
					};
					WellMetricDynamicCharts[well.Id].Add(chart);

					// Well scratch covered area
					var cdl2 = new List<XMLWoundHealingTrackingFile>();
					cdl2.Add(xw);
					chart = new ChartInfo(new ChartData(ConvertScratchCoveredAreaOverTimeToSeries(cdl2, out TimeIntervalLabel), null), $"Scratch Covered Area, µm² - {xw.WellName}")
					{
						Type = ChartInfo.ChartType.Line,
						XAxisTitle = TimeIntervalLabel,
						YAxisTitle = "Covered Area",
						LegendVisible = true,
						SeriesColors = CustomChartColors,
						Width = 800,
						Height = 600
					};
					WellMetricDynamicCharts[well.Id].Add(chart);

					wellIndex++;
				}
				else
				{
					wellIndex++;
				}
			}

			if (IsTimeLapse)
			{
				string TimeIntervalLabel;
				ChartInfo chart;

				// Compare covered area percent vs. time across all wells
				chart = new ChartInfo(new ChartData(ConvertScratchCoveredAreaPercentOverTimeToSeries(wellAnalysisDataOnlyData, out TimeIntervalLabel), null), "Scratch Covered Area, %")
				{
					Type = ChartInfo.ChartType.Line,
					XAxisTitle = TimeIntervalLabel,
					YAxisTitle = "%",
					LegendVisible = true,
					SeriesColors = CustomChartColors,
					Width = 900,
					Height = 600
				};
				ReportDynamicCharts.Add(chart);

				// Compare covered area vs. time across all wells
				chart = new ChartInfo(new ChartData(ConvertScratchCoveredAreaOverTimeToSeries(wellAnalysisDataOnlyData, out TimeIntervalLabel), null), "Scratch Covered Area, µm²")
				{
					Type = ChartInfo.ChartType.Line,
					XAxisTitle = TimeIntervalLabel,
					YAxisTitle = "Covered Area",
					LegendVisible = true,
					SeriesColors = CustomChartColors,
					Width = 900,
					Height = 600
				};
				ReportDynamicCharts.Add(chart);

				// Scratch closure speed across wells
				chart = new ChartInfo(new ChartData(ConvertScratchClosureSpeedToSeries(wellAnalysisDataOnlyData, out TimeIntervalLabel), null), string.Format("Scratch Closure Speed, µm²/{0}. Zero-to-Peak Interval", ChartHelper.ToTitleCase(TimeIntervalLabel.TrimEnd('s'))))
				{
					Type = ChartInfo.ChartType.Column,
					XAxisTitle = "Wells",
					YAxisTitle = "Speed",
					LegendVisible = true,
					SeriesColors = CustomChartColors,
					Width = 900,
					Height = 600
				};
				ReportDynamicCharts.Add(chart);

				// Scratch closure speed across wells
				chart = new ChartInfo(new ChartData(ConvertScratchClosureSpeedInLinearFitIntervalToSeries(wellAnalysisDataOnlyData, out TimeIntervalLabel), null), string.Format("Scratch Closure Speed, µm²/{0}. Linear Fit Interval", ChartHelper.ToTitleCase(TimeIntervalLabel.TrimEnd('s'))))
				{
					Type = ChartInfo.ChartType.Column,
					XAxisTitle = "Wells",
					YAxisTitle = "Speed",
					LegendVisible = true,
					SeriesColors = CustomChartColors,
					Width = 900,
					Height = 600
				};
				ReportDynamicCharts.Add(chart);
			}
		}

		/// <summary>
		/// Charts need to be created and added to report output.
		/// It can be either static charts (bitmaps) or dynamic (interactive)
		/// charts for display in the web browser (preferred).
		/// </summary>
		protected override void CreateCharts()
		{
			// Create table of static image charts
			ReportStaticChartFiles = new List<string>();

			// Create table of dynamic JavaScript charts
			ReportDynamicCharts = new List<ChartInfo>();

			// Create static dictionary
			WellMetricStaticChartFiles = new Dictionary<string, List<string>>();

			// Create dynamic dictionary
			WellMetricDynamicCharts = new Dictionary<string, List<ChartInfo>>();

			CreateCharts(ReportDynamicCharts, WellMetricDynamicCharts, WellAnalysisData);

			if (TreatmentGroupAnalysisData != null)
			{
				// Create table of static image charts
				ReportTreatmentGroupStaticChartFiles = new List<string>();

				// Create table of dynamic JavaScript charts
				ReportTreatmentGroupDynamicCharts = new List<ChartInfo>();

				// Create static dictionary
				TreatmentGroupMetricStaticChartFiles = new Dictionary<string, List<string>>();

				// Create dynamic dictionary
				TreatmentGroupMetricDynamicCharts = new Dictionary<string, List<ChartInfo>>();

				var TreatmentGroupDataList = TreatmentGroupAnalysisData.Values.ToList();
				CreateCharts(ReportTreatmentGroupDynamicCharts, TreatmentGroupMetricDynamicCharts, TreatmentGroupDataList);
			}
		}

		/// <summary>
		/// Movies are not created for this assay at this time.
		/// </summary>
		protected override void CreateMovies()
		{
		}
		#endregion

		#region CSV File generation
		private string createCSVFiles(
			List<TrackRecording> recordings,
			Dictionary<string, Dictionary<string, string>> individualFiles,
			string filePostfix)
		{
			int wellIndex = 0;
			foreach (WoundHealingTrackRecording well in recordings)
			{
				var data = well.Data as XMLWoundHealingTrackingFile;
				if (data == null)
				{
					wellIndex++;
					continue;
				}
				// Recordings with no frames are flagged and skipped here. The detail CSVs below
				// read frame 0 and the last frame.
				if (data.Recording.TotalFrames <= 0)
				{
					well.Errors = "recording had zero frames";
					wellIndex++;
					continue;
				}
				// Well settings are paired with recordings by position, so both lists must be in
				// the same order.
				var wellSettings = ExperimentSet.WellSettings[wellIndex];

				// Gap open areaover time
				string pathName = this.ImagesFolder + "\\" + string.Format("scratch_open_area_over_time_{0}{1}{2}", data.WellName, filePostfix, ".csv");
				createScratchOpenAreaOverTimeCSV(data, pathName);

				// Well details (maximum values)
				pathName = this.ImagesFolder + "\\" + string.Format("well_details_{0}{1}{2}", data.WellName, filePostfix, ".csv");
				createWellDetailsCSV(data, pathName, data.aveGapCloseSpeedPerWelluM2PerMin);

				// Gap percent closed over time
				pathName = this.ImagesFolder + "\\" + string.Format("scratch_covered_area_over_time_{0}{1}{2}", data.WellName, filePostfix, ".csv");
				createGapCoveredAreaOverTimeCSV(data, pathName);

				++wellIndex;
			}

			string zipArchiveFileName = "csv_data.zip";
			string zipArchiveFilePath = this.ImagesFolder + "\\" + zipArchiveFileName;

			// If this is a time-lapse assay, create the details over time csv (e.g. per well converage area over time)
			if (IsTimeLapse)
			{ 
				string pathName = this.ImagesFolder + string.Format("\\{0}{1}.csv", "scratch_percent_closed_across_", filePostfix);
				createGapPercentClosedAcrossWellsTimeLapseCSV(recordings, pathName); // original report and all of the wells

				pathName = this.ImagesFolder + string.Format("\\{0}{1}.csv", "scratch_open_area_across_", filePostfix);
				bool openArea = true;
				createGapOpenAreaAcrossWellsTimeLapseCSV(recordings, pathName, openArea); // original report and all of the wells

				pathName = this.ImagesFolder + string.Format("\\{0}{1}.csv", "scratch_covered_area_across_", filePostfix);
				openArea = false;
				createGapOpenAreaAcrossWellsTimeLapseCSV(recordings, pathName, openArea); // original report and all of the wells

				pathName = this.ImagesFolder + string.Format("\\{0}{1}.csv", "scratch_speed_across_", filePostfix);
				createGapSpeedAcrossWellsTimeLapseCSV(recordings, pathName);
			}
			else // not time-lapse
			{
				string pathName = this.ImagesFolder + string.Format("\\{0}{1}.csv", "scratch_metrics_across_", filePostfix);
				createAllGapMetricsNotTimeLapseCSV(recordings, pathName);
			}
			// Every CSV in the images folder goes into the zip, including files written by earlier
			// calls. The treatment-group archive therefore also holds the well CSVs.
			string[] filePaths = Directory.GetFiles(this.ImagesFolder, "*.csv");

			// Combine the csv files into zip file
			CreateZipArchive(zipArchiveFilePath, filePaths.ToList());

			// The full path is stored here, but callers overwrite ReportCSVFile with the returned
			// file name.
			this.ReportCSVFile = zipArchiveFilePath;

			return zipArchiveFileName;
		} // createCSVFiles

		/// <summary>
		/// Create the CSV files for download, both the reports and the scene BMPs.
		/// </summary>
		protected override void CreateCSV()
		{
			this.WellCSVFiles = new Dictionary<string, Dictionary<string, string>>();
			// Well CSVs are written first, so the later group archive includes them.
			this.ReportCSVFile = createCSVFiles(this.WellAnalysisData, this.WellCSVFiles, "_well");

			if (TreatmentGroupAnalysisData != null)
			{
				this.TreatmentGroupCSVFiles = new Dictionary<string, Dictionary<string, string>>();
				var TreatmentGroupDataList = TreatmentGroupAnalysisData.Values.ToList();
				this.ReportTreatmentGroupCSVFile = createCSVFiles(TreatmentGroupDataList, this.TreatmentGroupCSVFiles, "_conditions");
			}
		} // CreateCSV
		#endregion

		/// <summary>
		/// Called to generate a report text file.
		/// This overrides the GenericReport result (empty string).
		/// </summary>
		protected override string CreateContent()
		{
			return "";
		} // CreateContent

		/// <summary>
		/// Assemble data points to create chart series for 'setting' closed vs. time.
		/// </summary>
		/// <param name="analysisData"></param>
		/// <param name="timeIntervalLabel"></param>
		/// <returns></returns>
		private List<ChartData.ChartDataSeries> ConvertScratchAreaOverTimeToSeries(List<XMLWoundHealingTrackingFile> analysisData, out string timeIntervalLabel)
		{
			timeIntervalLabel = "";
			var chartSeries = new List<ChartData.ChartDataSeries>();
			if (analysisData.Count() == 0)
			{
				return chartSeries;
			}

			// Every series uses the first record's frame interval for its x values.
			double T = analysisData[0].Recording.SecondsBetweenFrames;

			// Get the max time and base interval for all datasets, so they use the same time base interval
			double t0 = 0;
			for (int i = 0; i < analysisData.Count; i++)
			{
				// t0 is the largest base interval over all records, so all series share one time
				// unit. x is seconds divided by t0.
				t0 = Math.Max(t0, GetBaseInterval(analysisData[i].Recording.Frames.Length * T));
			}
			timeIntervalLabel = GetBaseIntervalLabel(t0); // make the label the same for all recordings

			// Add all the series here
			foreach (XMLWoundHealingTrackingFile analysisRecord in analysisData)
			{
				// Create chart series
				var wellSeries = new ChartData.ChartDataSeries()
				{
					Name = analysisRecord.WellName,
					DataPoints = new ChartData.ChartDataPoint[analysisRecord.Recording.Frames.Length]
				};
				chartSeries.Add(wellSeries);

				for (int frameIndex = 0; frameIndex < analysisRecord.Recording.Frames.Length; frameIndex++)
				{
					wellSeries.DataPoints[frameIndex] = new ChartData.ChartDataPoint()
					{
						Y = analysisRecord.Recording.Frames[frameIndex].gapUncoveredAreaMicrons,
						X = frameIndex * T / t0
					};
				}
			}

			return chartSeries;
		}

		/// <summary>
		/// Assemble data points to create chart series for 'setting' closed vs. time.
		/// </summary>
		/// <param name="analysisData"></param>
		/// <param name="timeIntervalLabel"></param>
		/// <returns></returns>
		private List<ChartData.ChartDataSeries> ConvertScratchCoveredAreaOverTimeToSeries(List<XMLWoundHealingTrackingFile> analysisData, out string timeIntervalLabel)
		{
			timeIntervalLabel = "";
			var chartSeries = new List<ChartData.ChartDataSeries>();
			if (analysisData.Count() == 0)
			{
				return chartSeries;
			}

			double T = analysisData[0].Recording.SecondsBetweenFrames;

			// Get the max time and base interval for all datasets, so they use the same time base interval
			double t0 = 0;
			for (int i = 0; i < analysisData.Count; i++)
			{
				t0 = Math.Max(t0, GetBaseInterval(analysisData[i].Recording.Frames.Length * T));
			}
			timeIntervalLabel = GetBaseIntervalLabel(t0); // make the label the same for all recordings

			// Add all the series here
			foreach (XMLWoundHealingTrackingFile analysisRecord in analysisData)
			{
				// Create chart series
				var wellSeries = new ChartData.ChartDataSeries()
				{
					Name = analysisRecord.WellName,
					DataPoints = new ChartData.ChartDataPoint[analysisRecord.Recording.Frames.Length]
				};
				chartSeries.Add(wellSeries);

				for (int frameIndex = 0; frameIndex < analysisRecord.Recording.Frames.Length; frameIndex++)
				{
					wellSeries.DataPoints[frameIndex] = new ChartData.ChartDataPoint()
					{
						Y = analysisRecord.Recording.Frames[frameIndex].gapCoveredAreaMicrons,
						X = frameIndex * T / t0
					};
				}
			}

			return chartSeries;
		}

		/// <summary>
		/// Assemble data points to create chart series for 'setting' percent closed vs. time.
		/// </summary>
		/// <param name="analysisData"></param>
		/// <param name="timeIntervalLabel"></param>
		/// <returns></returns>
		private List<ChartData.ChartDataSeries> ConvertScratchCoveredAreaPercentOverTimeToSeries(List<XMLWoundHealingTrackingFile> analysisData, out string timeIntervalLabel)
		{
			timeIntervalLabel = "";
			var chartSeries = new List<ChartData.ChartDataSeries>();
			if (analysisData.Count() == 0)
			{
				return chartSeries;
			}

			double T = analysisData[0].Recording.SecondsBetweenFrames;

			// Get the max time and base interval for all datasets, so they use the same time base interval
			double t0 = 0;
			for (int i = 0; i < analysisData.Count; i++)
			{
				t0 = Math.Max(t0, GetBaseInterval(analysisData[i].Recording.Frames.Length * T));
			}
			timeIntervalLabel = GetBaseIntervalLabel(t0); // make the label the same for all recordings

			// Add all the series here
			foreach (XMLWoundHealingTrackingFile analysisRecord in analysisData)
			{
				// Create chart series
				var wellSeries = new ChartData.ChartDataSeries()
				{
					Name = analysisRecord.WellName,
					DataPoints = new ChartData.ChartDataPoint[analysisRecord.Recording.Frames.Length]
				};
				chartSeries.Add(wellSeries);

				for (int frameIndex = 0; frameIndex < analysisRecord.Recording.Frames.Length; frameIndex++)
				{
					wellSeries.DataPoints[frameIndex] = new ChartData.ChartDataPoint()
					{
						Y = analysisRecord.Recording.Frames[frameIndex].gapClosedPercent,
						X = frameIndex * T / t0
					};
				}
			}

			foreach (XMLWoundHealingTrackingFile analysisRecord in analysisData)
			{
				// Create chart series
				var wellSeries = new ChartData.ChartDataSeries()
				{
					Name = string.Format("{0}, Linear Fit", analysisRecord.WellName),
					DataPoints = new ChartData.ChartDataPoint[analysisRecord.aveGapCloseSpeedLinFit.Count]
				};
				chartSeries.Add(wellSeries);

				for (int frameIndex = 0; frameIndex < analysisRecord.aveGapCloseSpeedLinFit.Count; frameIndex++)
				{
					wellSeries.DataPoints[frameIndex] = new ChartData.ChartDataPoint()
					{
						Y = analysisRecord.aveGapCloseSpeedLinFit[frameIndex].Y,
						X = analysisRecord.aveGapCloseSpeedLinFit[frameIndex].X / t0
					};
				}
			}

			return chartSeries;
		}

		/// <summary>
		/// Assemble data points to create chart series for 'setting' vs. well.
		/// </summary>
		/// <param name="analysisData"></param>
		/// <param name="timeIntervalLabel"></param>
		/// <returns></returns>
		private List<ChartData.ChartDataSeries> ConvertScratchClosureSpeedToSeries(List<XMLWoundHealingTrackingFile> analysisData, out string timeIntervalLabel)
		{
			timeIntervalLabel = "";
			var chartSeries = new List<ChartData.ChartDataSeries>();
			if (analysisData.Count() == 0)
			{
				return chartSeries;
			}

			double T = analysisData[0].Recording.SecondsBetweenFrames;

			// Get the max time and base interval for all datasets, so they use the same time base interval
			double t0 = 0;
			for (int i = 0; i < analysisData.Count; i++)
			{
				t0 = Math.Max(t0, GetBaseInterval(analysisData[i].Recording.Frames.Length * T));
			}
			timeIntervalLabel = GetBaseIntervalLabel(t0); // make the label the same for all recordings

			int wellIndex = 0;

			// Add all the series here
			foreach (XMLWoundHealingTrackingFile analysisRecord in analysisData)
			{
				// Create chart series
				var wellSeries = new ChartData.ChartDataSeries()
				{
					Name = analysisRecord.WellName,
					DataPoints = new ChartData.ChartDataPoint[1]
				};
				chartSeries.Add(wellSeries);
				wellSeries.DataPoints[0] = new ChartData.ChartDataPoint()
				{
					Y = analysisRecord.aveGapCloseSpeedPerWelluM2PerMin / 60.0 * t0, // was t0 in min converted to sec so compatible units
					X = wellIndex,
					Name = analysisRecord.WellName
				};
				wellIndex++;
			}

			return chartSeries;
		}

		/// <summary>
		/// Assemble data points to create chart series for 'setting' vs. well.
		/// </summary>
		/// <param name="analysisData"></param>
		/// <param name="timeIntervalLabel"></param>
		/// <returns></returns>
		private List<ChartData.ChartDataSeries> ConvertScratchClosureSpeedInLinearFitIntervalToSeries(List<XMLWoundHealingTrackingFile> analysisData, out string timeIntervalLabel)
		{
			timeIntervalLabel = "";
			var chartSeries = new List<ChartData.ChartDataSeries>();
			if (analysisData.Count() == 0)
			{
				return chartSeries;
			}

			double T = analysisData[0].Recording.SecondsBetweenFrames;

			// Get the max time and base interval for all datasets, so they use the same time base interval
			double t0 = 0;
			for (int i = 0; i < analysisData.Count; i++)
			{
				t0 = Math.Max(t0, GetBaseInterval(analysisData[i].Recording.Frames.Length * T));
			}
			timeIntervalLabel = GetBaseIntervalLabel(t0); // make the label the same for all recordings

			int wellIndex = 0;

			// Add all the series here
			foreach (XMLWoundHealingTrackingFile analysisRecord in analysisData)
			{
				// Create chart series
				var wellSeries = new ChartData.ChartDataSeries()
				{
					Name = analysisRecord.WellName,
					DataPoints = new ChartData.ChartDataPoint[1]
				};
				chartSeries.Add(wellSeries);
				wellSeries.DataPoints[0] = new ChartData.ChartDataPoint()
				{
					Y = analysisRecord.aveGapCloseSpeedLinFitPerWelluM2PerMin / 60.0 * t0, // was t0 in min converted to sec so compatible units
					X = wellIndex,
					Name = analysisRecord.WellName
				};
				wellIndex++;
			}

			return chartSeries;
		}
		#region Individual CSV file handling
		/// <summary>
		/// Create gap open area over time detail CSV for this well.
		/// </summary>
		/// <param name="file"></param>
		/// <param name="filePath"></param>
		private void createScratchOpenAreaOverTimeCSV(XMLWoundHealingTrackingFile file, string filePath)
		{
			var rec = file.Recording;
			double t0 = GetBaseIntervalCSV(rec.Frames.Length * ExperimentSet.SecondsPerFrame);
			string timeIntervalLabel = GetBaseIntervalLabelCSV(t0);

			var builder = new StringBuilder();

			builder.Append(EncloseStringForCSV(string.Format("Time Point ({0})", timeIntervalLabel), true));
			builder.Append(EncloseStringForCSV("Scratch Open Area (%)", false));
			builder.Append("\r\n");

			for (int frame = 0; frame < rec.Frames.Count(); frame++)
			{
				// Open percent is the complement of the closed percent.
				var openArea = 100.0 - rec.Frames[frame].gapClosedPercent;
				builder.Append(string.Format("{0}{1}\r\n",
					EncloseStringForCSV(Convert.ToString(frame * ExperimentSet.SecondsPerFrame / t0), true),
					EncloseStringForCSV(Convert.ToString(openArea), false)
					));
			}

			// The writer opens in append mode, so an existing file must be deleted first to avoid
			// doubling its content.
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			// Save file.
			using (System.IO.StreamWriter file2 = new System.IO.StreamWriter(filePath, true, Encoding.UTF8))
			{
				file2.Write(builder.ToString());
			}
		}

		private void createGapCoveredAreaOverTimeCSV(XMLWoundHealingTrackingFile file, string filePath)
		{
			var rec = file.Recording;
			double t0 = GetBaseIntervalCSV(rec.Frames.Length * ExperimentSet.SecondsPerFrame);
			string timeIntervalLabel = GetBaseIntervalLabelCSV(t0);

			var builder = new StringBuilder();

			builder.Append(EncloseStringForCSV(string.Format("Time Point ({0})", timeIntervalLabel), true));
			builder.Append(EncloseStringForCSV("Scratch Covered Area (%)", false));
			builder.Append("\r\n");

			for (int i = 0; i < rec.Frames.Count(); i++)
			{
				XMLWoundHealingTrackingFile.Frame frame = rec.Frames[i];

				builder.Append(string.Format("{0}{1}\r\n",
					EncloseStringForCSV(Convert.ToString(i * ExperimentSet.SecondsPerFrame / t0), true),
					EncloseStringForCSV(Convert.ToString(frame.gapClosedPercent), false)
					));
			}

			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			// Save file.
			using (System.IO.StreamWriter file2 = new System.IO.StreamWriter(filePath, true, Encoding.UTF8))
			{
				file2.Write(builder.ToString());
			}
		}

		/// <summary>
		/// Create well details csv.
		/// </summary>
		protected virtual void createWellDetailsCSV(XMLWoundHealingTrackingFile file, string filePath, double aveSpeed)
		{
			char[] charsToTrim = new char[1] { 's' };
			var rec = file.Recording;

			double t0 = GetBaseIntervalCSV(rec.Frames.Length * ExperimentSet.SecondsPerFrame);
			string timeIntervalLabel = GetBaseIntervalLabelCSV(t0);

			var builder = new StringBuilder();

			// If the starting width cannot be read, the error is logged and this row is left
			// incomplete. The remaining rows are still written.
			try
			{
				builder.Append(EncloseStringForCSV("Scratch Analysis Region Starting Width (um)", true));
				builder.Append(string.Format("{0}\r\n",
					EncloseStringForCSV(Convert.ToString(Math.Abs(file.Recording.Frames[0].gapFirstBound - file.Recording.Frames[0].gapSecondBound)), false)));
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			int totalFrames = file.Recording.Frames.Count();
			builder.Append(EncloseStringForCSV("Scratch Starting Open Area (um^2)", true));
			builder.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(file.Recording.Frames[0].gapUncoveredAreaMicrons), false)));
			builder.Append(EncloseStringForCSV("Scratch Ending Open Area (um^2)", true));
			// "Ending" values come from the last frame in the list.
			builder.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(file.Recording.Frames[totalFrames - 1].gapUncoveredAreaMicrons), false)));

			builder.Append(EncloseStringForCSV("Scratch Starting Covered Area (um^2)", true));
			builder.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(file.Recording.Frames[0].gapCoveredAreaMicrons), false)));
			builder.Append(EncloseStringForCSV("Scratch Ending Covered Area (um^2)", true));
			builder.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(file.Recording.Frames[totalFrames - 1].gapCoveredAreaMicrons), false)));

			builder.Append(EncloseStringForCSV("Total Area Covered by Cells Start (um^2)", true));
			builder.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(file.Recording.Frames[0].totalCoveredArea), false)));
			builder.Append(EncloseStringForCSV("Total Area Covered by Cells End (um^2)", true));
			builder.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(file.Recording.Frames[totalFrames - 1].totalCoveredArea), false)));

			builder.Append(EncloseStringForCSV("Total Open Area Start (um^2)", true));
			builder.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(file.Recording.Frames[0].totalUnCoveredArea), false)));
			builder.Append(EncloseStringForCSV("Total Open Area End (um^2)", true));
			builder.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(file.Recording.Frames[totalFrames - 1].totalUnCoveredArea), false)));

			builder.Append(EncloseStringForCSV("Total Area in view (um^2)", true));
			builder.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(file.Recording.Frames[0].totalArea), false)));

			builder.Append(EncloseStringForCSV(string.Format("Average Scratch Closure Speed (um^2/{0})", timeIntervalLabel.TrimEnd(charsToTrim)), true));
			builder.Append(string.Format("{0}\r\n",
				EncloseStringForCSV(Convert.ToString(aveSpeed / 60.0 * t0), false))); // was t0  in min converted to sec so compatible units
			builder.Append("\r\n");

			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			// Save file.
			using (System.IO.StreamWriter file2 = new System.IO.StreamWriter(filePath, true, Encoding.UTF8))
			{
				file2.Write(builder.ToString());
			}
		}

		/// <summary>
		/// Create the CSV that goes over all wells over time for the gap coverage percentage
		/// </summary>
		/// <param name="wellAnalysisData"></param>
		/// <param name="filePath"></param>
		private void createGapPercentClosedAcrossWellsTimeLapseCSV(List<TrackRecording> wellAnalysisData, string filePath)
		{
			var builder = new StringBuilder();

			// Get the max time and number of time frames, in order to iterate over all the time points.
			double t0 = 0;
			int maxTimeFrames = 0;
			foreach (WoundHealingTrackRecording recording in wellAnalysisData)
			{
				XMLWoundHealingTrackingFile wellData = recording.Data as XMLWoundHealingTrackingFile;
				if (wellData != null)
				{
					t0 = Math.Max(t0, GetBaseIntervalCSV(wellData.Recording.Frames.Length * ExperimentSet.SecondsPerFrame));
					maxTimeFrames = Math.Max(maxTimeFrames, wellData.Recording.Frames.Length);
				}
			}

			// Make sure the base interval label is the same for all wells
			string timeIntervalLabel = GetBaseIntervalLabelCSV(t0);
			builder.Append(EncloseStringForCSV(string.Format("Time Point ({0})", timeIntervalLabel), true));

			// Iterate over the wells
			foreach (WoundHealingTrackRecording recording in wellAnalysisData)
			{
				builder.Append(EncloseStringForCSV(string.Format("Scratch Closed (%) {0}", recording.WellName), false));
			}
			builder.Append("\r\n");

			// Get the data that goes with the x axis time coordinates
			for (int time = 0; time < maxTimeFrames; time++)
			{
				// Get the scaled x axis time label
				double t = time * ExperimentSet.SecondsPerFrame / t0;

				// Append the x axis
				builder.Append(EncloseStringForCSV(string.Format("{0:0.00}", t), true));

				// Append the scratch closed percent values for each well
				// Iterate over the wells
				foreach (WoundHealingTrackRecording recording in wellAnalysisData)
				{
					XMLWoundHealingTrackingFile wellData = recording.Data as XMLWoundHealingTrackingFile;
					if (wellData != null)
					{
						// This isn't always the same across wells
						if (time < wellData.Recording.Frames.Count())
						{
							XMLWoundHealingTrackingFile.Frame frame = wellData.Recording.Frames[time];
							builder.Append(EncloseStringForCSV(string.Format("{0}", frame.gapClosedPercent), false));
						}
						else
						{
							builder.Append(CsvSeperator);
						}
					}
					else
					{
						builder.Append(CsvSeperator);
					}
				}
				builder.Append("\r\n");
			}

			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			// Save file.
			using (System.IO.StreamWriter file2 = new System.IO.StreamWriter(filePath, true, Encoding.UTF8))
			{
				file2.Write(builder.ToString());
			}
		}


		/// <summary>
		/// Single-recording variant: it writes the same header and one row for the given recording.
		/// </summary>
		private void createAllGapMetricsNotTimeLapseCSV(string filePath, XMLWoundHealingTrackingFile rec)
		{
			var builder = new StringBuilder();

			builder.Append(EncloseStringForCSV(string.Format("Well"), true));
			builder.Append(EncloseStringForCSV(string.Format("Total Area (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Total Covered Area (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Total Open (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Scratch Area (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Scratch Covered Area (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Scratch Open Area (um^2)"), false));
			builder.Append("\r\n");


			builder.Append(EncloseStringForCSV(rec.WellName, true));
			if (rec.Recording.Frames.Count() > 0)
			{
				var data = rec.Recording.Frames[0];
				builder.Append(EncloseStringForCSV(string.Format("{0}", data.totalArea), false));
				builder.Append(EncloseStringForCSV(string.Format("{0}", data.totalCoveredArea), false));
				builder.Append(EncloseStringForCSV(string.Format("{0}", data.totalUnCoveredArea), false));
				builder.Append(EncloseStringForCSV(string.Format("{0}", data.gapAreaMicrons), false));
				builder.Append(EncloseStringForCSV(string.Format("{0}", data.gapCoveredAreaMicrons), false));
				builder.Append(EncloseStringForCSV(string.Format("{0}", data.gapUncoveredAreaMicrons), false));
				builder.Append("\r\n");
			}
			else
			{
				// With no frames, only a separator follows the well name, and no line break is
				// added.
				builder.Append(CsvSeperator);
			}


			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			// Save file.
			using (System.IO.StreamWriter file2 = new System.IO.StreamWriter(filePath, true, Encoding.UTF8))
			{
				file2.Write(builder.ToString());
			}
		}


		private void createAllGapMetricsNotTimeLapseCSV(List<TrackRecording> wellAnalysisData, string filePath)
		{
			var builder = new StringBuilder();

			builder.Append(EncloseStringForCSV(string.Format("Well"), true));
			builder.Append(EncloseStringForCSV(string.Format("Total Area (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Total Covered Area (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Total Open (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Scratch Area (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Scratch Covered Area (um^2)"), false));
			builder.Append(EncloseStringForCSV(string.Format("Scratch Open Area (um^2)"), false));
			builder.Append("\r\n");

			// Iterate over the wells
			foreach (WoundHealingTrackRecording recording in wellAnalysisData)
			{
				XMLWoundHealingTrackingFile wellData = recording.Data as XMLWoundHealingTrackingFile;
				if (wellData != null)
				{
					builder.Append(EncloseStringForCSV(wellData.WellName, true));
					if (wellData.Recording.Frames.Count() > 0)
					{
						var data = wellData.Recording.Frames[0];
						builder.Append(EncloseStringForCSV(string.Format("{0}", data.totalArea), false));
						builder.Append(EncloseStringForCSV(string.Format("{0}", data.totalCoveredArea), false));
						builder.Append(EncloseStringForCSV(string.Format("{0}", data.totalUnCoveredArea), false));
						builder.Append(EncloseStringForCSV(string.Format("{0}", data.gapAreaMicrons), false));
						builder.Append(EncloseStringForCSV(string.Format("{0}", data.gapCoveredAreaMicrons), false));
						builder.Append(EncloseStringForCSV(string.Format("{0}", data.gapUncoveredAreaMicrons), false));
						builder.Append("\r\n");
					}
					else
					{
						builder.Append(CsvSeperator);
					}
				}
			}

			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			// Save file.
			using (System.IO.StreamWriter file2 = new System.IO.StreamWriter(filePath, true, Encoding.UTF8))
			{
				file2.Write(builder.ToString());
			}
		}


		/// <summary>
		/// Create the CSV that goes over all wells over time for the gap open or covered area
		/// </summary>
		/// <param name="wellAnalysisData"></param>
		/// <param name="filePath"></param>
		/// <param name="openArea"></param>
		private void createGapOpenAreaAcrossWellsTimeLapseCSV(List<TrackRecording> wellAnalysisData, string filePath, bool openArea)
		{
			var builder = new StringBuilder();

			// Get the max time and number of time frames, in order to iterate over all the time points.
			double t0 = 0;
			int maxTimeFrames = 0;
			foreach (WoundHealingTrackRecording rec in wellAnalysisData)
			{
				XMLWoundHealingTrackingFile wellData = rec.Data as XMLWoundHealingTrackingFile;
				if (wellData != null)
				{
					t0 = Math.Max(t0, GetBaseIntervalCSV(wellData.Recording.Frames.Length * ExperimentSet.SecondsPerFrame));
					maxTimeFrames = Math.Max(maxTimeFrames, wellData.Recording.Frames.Length);
				}
			}

			// Make sure the base interval label is the same for all wells
			string timeIntervalLabel = GetBaseIntervalLabelCSV(t0);
			builder.Append(EncloseStringForCSV(string.Format("Time Point ({0})", timeIntervalLabel), true));

			// Iterate over the wells
			var label = openArea ? "Open" : "Covered";
			foreach (WoundHealingTrackRecording rec in wellAnalysisData)
			{
				builder.Append(EncloseStringForCSV(string.Format("Scratch {1} area (um^2) {0}", rec.WellName, label), false));
			}
			builder.Append("\r\n");

			// Get the data that goes with the x axis time coordinates
			for (int time = 0; time < maxTimeFrames; time++)
			{
				// Get the scaled x axis time label
				double t = time * ExperimentSet.SecondsPerFrame / t0;

				// Append the x axis
				builder.Append(EncloseStringForCSV(string.Format("{0:0.00}", t), true));

				// Append the area values for each well
				// Iterate over the wells
				foreach (WoundHealingTrackRecording well in wellAnalysisData)
				{
					XMLWoundHealingTrackingFile wellData = well.Data as XMLWoundHealingTrackingFile;
					if (wellData != null)
					{
						// This isn't always the same across wells
						if (time < wellData.Recording.Frames.Count())
						{
							XMLWoundHealingTrackingFile.Frame frame = wellData.Recording.Frames[time];
							if (openArea)
							{
								builder.Append(EncloseStringForCSV(string.Format("{0}", frame.gapUncoveredAreaMicrons), false));
							}
							else
							{
								builder.Append(EncloseStringForCSV(string.Format("{0}", frame.gapCoveredAreaMicrons), false));
							}
						}
						else
						{
							builder.Append(CsvSeperator);
						}
					}
					else
					{
						builder.Append(CsvSeperator);
					}
				}
				builder.Append("\r\n");
			}

			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			// Save file.
			using (System.IO.StreamWriter file2 = new System.IO.StreamWriter(filePath, true, Encoding.UTF8))
			{
				file2.Write(builder.ToString());
			}
		}

		/// <summary>
		/// Create the CSV that goes over all wells over time for the coverered non-gap area
		/// </summary>
		/// <param name="filePath"></param>
		private void createNonGapAreaAcrossWellsCSV(string filePath)
		{
			var builder = new StringBuilder();

			// Get the max time and number of time frames, in order to iterate over all the time points.
			double t0 = 0;
			int maxTimeFrames = 0;
			foreach (WoundHealingTrackRecording rec in WellAnalysisData)
			{
				XMLWoundHealingTrackingFile wellData = rec.Data as XMLWoundHealingTrackingFile;
				if (wellData != null)
				{
					t0 = Math.Max(t0, GetBaseIntervalCSV(wellData.Recording.Frames.Length * ExperimentSet.SecondsPerFrame));
					maxTimeFrames = Math.Max(maxTimeFrames, wellData.Recording.Frames.Length);
				}
			}

			// Make sure the base interval label is the same for all wells
			string timeIntervalLabel = GetBaseIntervalLabelCSV(t0);
			builder.Append(EncloseStringForCSV(string.Format("Time Point ({0})", timeIntervalLabel), true));

			// Iterate over the wells
			foreach (WellSettings well in ExperimentSet.WellSettings)
			{
				builder.Append(EncloseStringForCSV(string.Format("Covered area (um^2) {0}", well.Name), false));
			}
			builder.Append("\r\n");

			// Get the data that goes with the x axis time coordinates
			for (int time = 0; time < maxTimeFrames; time++)
			{
				// Get the scaled x axis time label
				double t = time * ExperimentSet.SecondsPerFrame / t0;

				// Append the x axis
				builder.Append(EncloseStringForCSV(string.Format("{0:0.00}", t), true));

				// Append the covered area values for each well
				// Iterate over the wells
				foreach (WoundHealingTrackRecording well in WellAnalysisData)
				{
					XMLWoundHealingTrackingFile wellData = well.Data as XMLWoundHealingTrackingFile;
					if (wellData != null)
					{
						// This isn't always the same across wells
						if (time < wellData.Recording.Frames.Count())
						{
							XMLWoundHealingTrackingFile.Frame frame = wellData.Recording.Frames[time];
							builder.Append(EncloseStringForCSV(string.Format("{0}", frame.totalCoveredArea), false));
						}
						else
						{
							builder.Append(CsvSeperator);
						}
					}
				}
				builder.Append("\r\n");
			}

			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			// Save file.
			using (System.IO.StreamWriter file2 = new System.IO.StreamWriter(filePath, true, Encoding.UTF8))
			{
				file2.Write(builder.ToString());
			}
		}

		/// <summary>
		/// Create the CSV that goes over all wells
		/// </summary>
		/// <param name="wellAnalysisData"></param>
		/// <param name="filePath"></param>
		private void createGapSpeedAcrossWellsTimeLapseCSV(List<TrackRecording> wellAnalysisData, string filePath)
		{
			char[] charsToTrim = new char[1] { 's' };

			// Get the max time, in order to use the same time base for all wells.
			double t0 = 0;
			foreach (WoundHealingTrackRecording rec in wellAnalysisData)
			{
				XMLWoundHealingTrackingFile wellData = rec.Data as XMLWoundHealingTrackingFile;
				if (wellData != null)
				{
					t0 = Math.Max(t0, GetBaseIntervalCSV(wellData.Recording.Frames.Length * ExperimentSet.SecondsPerFrame));
				}
			}

			// Make sure the base interval label is the same for all wells
			string timeIntervalLabel = GetBaseIntervalLabelCSV(t0);

			// New builder for this
			var builder = new StringBuilder();
			builder.Append(EncloseStringForCSV("Well", true));
			builder.Append(EncloseStringForCSV(string.Format("Scratch closure average speed (um^2/{0}) Zero-to-Peak Interval", timeIntervalLabel.TrimEnd(charsToTrim)), false));
			builder.Append(EncloseStringForCSV(string.Format("Scratch closure average speed (um^2/{0}) Linear Fit Interval", timeIntervalLabel.TrimEnd(charsToTrim)), false));
			builder.Append(EncloseStringForCSV(string.Format("Linear Fit Interval Start ({0})", timeIntervalLabel.TrimEnd(charsToTrim)), false));
			builder.Append(EncloseStringForCSV(string.Format("Linear Fit Interval Finish ({0})", timeIntervalLabel.TrimEnd(charsToTrim)), false));
			builder.Append("\r\n");

			// Iterate over the wells
			foreach (WoundHealingTrackRecording r in wellAnalysisData)
			{
				XMLWoundHealingTrackingFile wellData = r.Data as XMLWoundHealingTrackingFile;
				if (wellData != null)
				{
					string linfitt0 = "";
					string linfitt1 = "";
					if (wellData.aveGapCloseSpeedLinFit.Count > 0)
					{
						// Fit start and end are given in whole base intervals, by rounding the
						// seconds divided by t0.
						linfitt0 = Convert.ToString(Convert.ToInt32(wellData.aveGapCloseSpeedLinFit[0].X / t0));
						linfitt1 = Convert.ToString(Convert.ToInt32(wellData.aveGapCloseSpeedLinFit[(wellData.aveGapCloseSpeedLinFit.Count) - 1].X / t0));
					}
					builder.Append(string.Format("{0}{1}{2}{3}{4}\r\n",
						EncloseStringForCSV(r.WellName??string.Empty, true),
						EncloseStringForCSV(Convert.ToString(wellData.aveGapCloseSpeedPerWelluM2PerMin / 60.0 * t0), false), // t0 in min to sec
						EncloseStringForCSV(Convert.ToString(wellData.aveGapCloseSpeedLinFitPerWelluM2PerMin / 60.0 * t0), false), // t0 in min to sec
						EncloseStringForCSV(linfitt0, false),
						EncloseStringForCSV(linfitt1, false)));
				}
			}

			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			// Save file.
			using (System.IO.StreamWriter file2 = new System.IO.StreamWriter(filePath, true, Encoding.UTF8))
			{
				file2.Write(builder.ToString());
			}
		}
		#endregion
	}
}
