/*
 * Runs the ZLocBGA algorithm on the synthetic scan and prints what it finds. Main builds data with
 * balls on tilted slices, creates the algorithm by reflection and executes it. It then reads the
 * anchor slice back from the frame the data received, along with each item's volume and the
 * overlays of the multi-frame tuning step. Next it turns warpage compensation on, reports which
 * hidden parameters became visible, and runs again in two warpage modes, printing a grid of pixel
 * values from the resulting frame. Each read of data.Slice follows an Execute, since Slice stays
 * null until OnSliceReady is given a frame.
 */
using System;
using System.Linq;
using System.Reflection;
using Cytatec.Algorithms;
using Cytatec.Algorithms.Imaging;
using Cytatec.Common.Windows.Forms.Rendering;
using Cytatec.Imaging.Rendering;

namespace Cytatec.ZLocator.Example
{
	public static class Program
	{
		public static ZLocBGA_1_0 CreateAlgorithm()
		{
			// Single throws unless exactly one type carries this Id. Types without the attribute
			// give null through ?. and never match.
			Type type = Assembly.Load("ZLocator").GetTypes().Single(t => t.GetCustomAttribute<AlgorithmDescriptionAttribute>()?.Id == "ZLocBGA");
			return (ZLocBGA_1_0)Activator.CreateInstance(type);
		}

		/// <summary>
		/// Inverts the CenterZ formula of Volume.GetSlices, CenterZ = -(z - 23.5) × 0.0625: CenterZ
		/// 0.09375 gives 23.5 - 1.5 = 22.
		/// </summary>
		private static int SliceOf(SlicerData data) => (int)Math.Round((BgaScan.ZSize - 1) / 2.0 - data.Slice.Infos.CenterZ / BgaScan.VoxelSize.Z);

		private static string Describe(IRenderingItem item)
		{
			switch (item)
			{
				case PathOutlineMarker path:
					return $"outline {path.Color.Name} around {path.Path.GetBounds()}";
				case CrossMarker cross:
					return $"cross {cross.Color.Name} at {cross.Center}";
				case TextMarker text:
					return $"text \"{text.Text}\"";
				default:
					return item.ToString();
			}
		}

		public static void Main()
		{
			// Yields the slices 22, 23, 24, 23, 24, 25, one per joint.
			int[] ballSlices = Enumerable.Range(0, 6).Select(BgaScan.TiltedSlice).ToArray();
			// Six joints, with the reference set from slice 20 (a Distance of 0.25 mm).
			SlicerData data = BgaScan.MakeData(BgaScan.MakeVoxels(ballSlices), 6, 20);
			ZLocBGA_1_0 algorithm = CreateAlgorithm();
			algorithm.ExchangeData = data;
			algorithm.TuningParameters.ToleranceNumSlicesFindAnchor.Value = 16;
			algorithm.Execute();

			Console.WriteLine($"Balls centred on slices {string.Join(", ", ballSlices)}; search starts at slice 20");
			// Slice is the last frame SlicerData.OnSliceReady received. That method also appended
			// the inspection items to the frame's Infos.
			Console.WriteLine($"Anchor slice: {SliceOf(data)} (CenterZ {data.Slice.Infos.CenterZ} mm)");
			foreach (VolumeInspectionItem item in data.InspectionItems)
			{
				Console.WriteLine($"Voi: X {item.Voi.X} Y {item.Voi.Y} Z {item.Voi.Z}, size {item.Voi.SizeX} x {item.Voi.SizeY} x {item.Voi.SizeZ} mm");
			}
			// Single needs exactly one multi-frame step. TuningSteps is built on first use and
			// then cached by AlgorithmBase.
			MultiFrameTuningStep findAnchor = algorithm.TuningSteps.OfType<MultiFrameTuningStep>().Single();
			Console.WriteLine($"{findAnchor.Name} overlay:");
			foreach (IRenderingItem item in findAnchor.GetOverlays(data.Slice))
			{
				Console.WriteLine("  " + Describe(item));
			}

			// The array keeps the parameter objects themselves, so the filter below reads their
			// state after the switch. It lists only those that were hidden before and are visible
			// after.
			TuningParameter[] hidden = algorithm.TuningParameters.Parameters.Where(p => !p.Visible).ToArray();
			algorithm.TuningParameters.WarpageCompensationEnabled.Value = true;
			Console.WriteLine("Warpage compensation on; now visible: " + string.Join(", ", hidden.Where(p => p.Visible).Select(p => p.Name)));
			algorithm.TuningParameters.WarpageDebug.Value = true;
			// Read once, so changes made while switching modes don't alter the grid size.
			int tiles = algorithm.TuningParameters.WarpageFlexibility.Value;
			foreach (string mode in new[] { "Linear", "PolynomialSecondDegree" })
			{
				// A mode that isn't among the parameter's choices makes this setter throw an
				// ArgumentException.
				algorithm.TuningParameters.WarpageMode.Value = mode;
				algorithm.Execute();
				Console.WriteLine($"{mode}: slice of each tile ({algorithm.TuningParameters.WarpageMode.ValidationResult.Message ?? "no validation error"})");
				for (int j = 0; j < tiles; j++)
				{
					// Reads the top-left pixel of each tile, one printed line per tile row j. With
					// 4 tiles, for example, x steps by 96 / 4 = 24 and y by 64 / 4 = 16.
					Console.WriteLine("  " + string.Join(" ", Enumerable.Range(0, tiles).Select(k => data.Slice[k * (BgaScan.XSize / tiles), j * (BgaScan.YSize / tiles)])));
				}
			}
		}
	}
}
