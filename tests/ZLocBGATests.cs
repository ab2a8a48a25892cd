/*
 * Drives ZLocBGA_1_0 from Program.CreateAlgorithm over synthetic BGA volumes from BgaScan. Run
 * wraps voxels and a joint count in SlicerData, applies optional tuning, executes, and returns the
 * algorithm and the data. Tests then read the chosen slice from data.Slice and each joint's VOI
 * through Joint and VoiCenterZ. Voxel arrays are indexed by slice, then row, then column.
 */
using System;
using System.Linq;
using System.Threading;
using Cytatec.Algorithms;
using Cytatec.Algorithms.Imaging;
using Cytatec.Common.Windows.Forms.Rendering;
using Cytatec.Imaging.Rendering;
using Cytatec.ZLocator;
using Cytatec.ZLocator.Example;
using Xunit;

public class ZLocBGATests
{
	/// <summary>
	/// Per-joint slice indices: they build the tilted volume and are the slices each VOI must
	/// centre on.
	/// </summary>
	private static readonly int[] Tilted = Enumerable.Range(0, 6).Select(BgaScan.TiltedSlice).ToArray();
	/// <summary>
	/// Scale from voxel index to VOI coordinates on all three axes; 1/16 is exact in binary, so 24
	/// * 0.0625 = 1.5 compares exactly in Assert.Equal.
	/// </summary>
	private const double Vz = 0.0625;

	private static (ZLocBGA_1_0, SlicerData) Run(ushort[] voxels, int joints, Action<ZLocBGATuningParameters_1_0> tune = null)
	{
		SlicerData data = BgaScan.MakeData(voxels, joints, 20);
		ZLocBGA_1_0 algorithm = Program.CreateAlgorithm();
		algorithm.ExchangeData = data;
		// Set before tune runs, so a test's delegate can still override it.
		algorithm.TuningParameters.ToleranceNumSlicesFindAnchor.Value = 16;
		tune?.Invoke(algorithm.TuningParameters);
		algorithm.Execute();
		return (algorithm, data);
	}

	private static VolumeInspectionItem Joint(SlicerData data, int j) => (VolumeInspectionItem)data.InspectionItems.ElementAt(j);

	/// <summary>
	/// Z 1.4375 with SizeZ 0.125 gives (1.4375 + 0.0625) / 0.0625 = slice 24.
	/// </summary>
	private static double VoiCenterZ(SlicerData data, int j) => (Joint(data, j).Voi.Z + Joint(data, j).Voi.SizeZ / 2) / Vz;

	/// <summary>
	/// Rows and columns are inclusive and every slice is painted, so the block runs through the
	/// whole depth.
	/// </summary>
	private static void PaintBlock(ushort[] voxels, int r0, int r1, int c0, int c1)
	{
		for (int k = 0; k < BgaScan.ZSize; k++)
			for (int r = r0; r <= r1; r++)
				for (int c = c0; c <= c1; c++)
					voxels[(k * BgaScan.YSize + r) * BgaScan.XSize + c] = BgaScan.Dark;
	}

	[Fact]
	public void WarpageSettingsShowOnlyWhileEnabled()
	{
		ZLocBGATuningParameters_1_0 p = Program.CreateAlgorithm().TuningParameters;
		TuningParameter[] warpage = { p.WarpageDebug, p.WarpageFlexibility, p.WarpageTolerance, p.WarpageMode };
		Assert.All(warpage, w => Assert.Single(p.Parameters, x => x == w));
		Assert.All(warpage, w => Assert.False(w.Visible));
		p.WarpageCompensationEnabled.Value = true;
		Assert.All(warpage, w => Assert.True(w.Visible));
		p.WarpageCompensationEnabled.Value = false;
		Assert.All(warpage, w => Assert.False(w.Visible));
		// Both named fits are accepted, and any other string throws ArgumentException.
		p.WarpageMode.Value = "PolynomialSecondDegree";
		p.WarpageMode.Value = "Linear";
		Assert.Throws<ArgumentException>(() => p.WarpageMode.Value = "Cubic");
	}

	[Fact]
	public void FindsTheMedianBallSliceAndCentresEachVoi()
	{
		ushort[] voxels = BgaScan.MakeVoxels(Tilted);
		var (_, data) = Run(voxels, 6);
		// CenterZ is slice 24's offset from 23.5, negated and scaled: -0.5 * 0.0625 = -0.03125.
		Assert.Equal(-(24 - 23.5) * Vz, data.Slice.Infos.CenterZ);
		for (int y = 0; y < BgaScan.YSize; y++)
			for (int x = 0; x < BgaScan.XSize; x++)
				Assert.Equal(voxels[(24 * BgaScan.YSize + y) * BgaScan.XSize + x], data.Slice[x, y]);
		for (int j = 0; j < 6; j++)
		{
			var voi = Joint(data, j).Voi;
			Assert.Equal(BgaScan.BallCenter(j).X * Vz, voi.X + voi.SizeX / 2);
			// Y is flipped, so the last image row maps to VOI Y 0.
			Assert.Equal((BgaScan.YSize - 1 - BgaScan.BallCenter(j).Y) * Vz, voi.Y + voi.SizeY / 2);
			Assert.Equal(Tilted[j], VoiCenterZ(data, j));
		}
	}

	private static void AssertTilesOnPlane(SlicerData data)
	{
		// The centre pixel of each 12-by-8 tile holds the rounded plane 22 + (x - 24) / 24 + (y -
		// 20) / 24; at x 6, y 4 that is 20.58, so 21.
		for (int k = 0; k < 8; k++)
			for (int j = 0; j < 8; j++)
				Assert.Equal(Math.Round(22 + (12 * k + 6 - 24) / 24.0 + (8 * j + 4 - 20) / 24.0), data.Slice[12 * k + 6, 8 * j + 4]);
	}

	private static (ZLocBGA_1_0, SlicerData) RunWarpage(int joints, string mode) => Run(BgaScan.MakeVoxels(Tilted), joints, p =>
	{
		p.WarpageCompensationEnabled.Value = true;
		p.WarpageDebug.Value = true;
		p.WarpageFlexibility.Value = 8;
		p.WarpageMode.Value = mode;
	});

	[Fact]
	public void WarpageTilesFollowTheFittedSurface()
	{
		var (linear, data) = RunWarpage(6, "Linear");
		AssertTilesOnPlane(data);
		Assert.Equal(TuningParameter.Validation.HighlightMode.Nothing, linear.TuningParameters.WarpageMode.ValidationResult.Mode);

		var (second, _) = RunWarpage(6, "PolynomialSecondDegree");
		Assert.Equal(TuningParameter.Validation.HighlightMode.Nothing, second.TuningParameters.WarpageMode.ValidationResult.Mode);

		// Five joints are too few for the second-degree fit, yet the slice still matches the
		// linear plane.
		var (fewer, fewerData) = RunWarpage(5, "PolynomialSecondDegree");
		Assert.Equal("A minimum number of 6 joints is required!", fewer.TuningParameters.WarpageMode.ValidationResult.Message);
		AssertTilesOnPlane(fewerData);
	}

	[Fact]
	public void FewerThanThreeJointsWithWarpageStillGiveASlice()
	{
		// Below three joints even the linear fit is refused, yet a slice is still produced.
		var (algorithm, data) = RunWarpage(2, "Linear");
		Assert.Equal("A minimum number of 3 joints is required!", algorithm.TuningParameters.WarpageMode.ValidationResult.Message);
		Assert.NotNull(data.Slice);
	}

	[Fact]
	public void FindAnchorOverlayMarksTheReturnedSliceOnly()
	{
		var (algorithm, data) = Run(BgaScan.MakeVoxels(Tilted), 6);
		MultiFrameTuningStep step = (MultiFrameTuningStep)algorithm.TuningSteps[0];
		IRenderingItem[] overlay = step.GetOverlays(data.Slice);
		// Six red outlines and six crosses match the six joints; one non-empty GreenYellow outline
		// and one label mark the returned slice.
		Assert.Equal(6, overlay.OfType<PathOutlineMarker>().Count(m => m.Color.Name == "Red"));
		Assert.Single(overlay.OfType<PathOutlineMarker>(), m => m.Color.Name == "GreenYellow" && m.Path.PointCount > 0);
		Assert.Equal(6, overlay.OfType<CrossMarker>().Count());
		Assert.Single(overlay.OfType<TextMarker>(), t => t.Text == "Most Centered Slice");

		var outside = data.Volume.GetSlices(new System.Windows.Media.Media3D.Rect3D(0, 0, 40, BgaScan.XSize, BgaScan.YSize, 1), default, default).First();
		// The same items are on another slice, so the empty overlay comes from the slice alone.
		outside.Infos.Items.AddRange(data.InspectionItems);
		Assert.Empty(step.GetOverlays(outside));
	}

	[Fact]
	public void TuningStepsOfferTheirParametersAndEmptyOverlays()
	{
		ZLocBGA_1_0 algorithm = Program.CreateAlgorithm();
		ZLocBGATuningParameters_1_0 p = algorithm.TuningParameters;
		Assert.Equal(new[] { "Find Anchor Slice", "Warpage compensation" }, algorithm.TuningSteps.Select(s => s.Name));
		Assert.Contains(p.ToleranceNumSlicesFindAnchor, algorithm.TuningSteps[0].Parameters);
		// Step 0 has ten parameters; step 1 has exactly three, in this order.
		Assert.Equal(10, algorithm.TuningSteps[0].Parameters.Length);
		Assert.Equal(new TuningParameter[] { p.WarpageFlexibility, p.WarpageMode, p.WarpageCompensationEnabled }, algorithm.TuningSteps[1].Parameters);
		Assert.Empty(algorithm.TuningSteps[1].GetOverlays());
		Assert.Empty(algorithm.GetSummaryTuningOverlays());
	}

	[Fact]
	public void OutliersAndMissingBallsTakeTheAnchor()
	{
		// The outlier at slice 30 and the ball given -1 both take the anchor, slice 24; joint 5
		// keeps its X centre at 72 * Vz.
		var (_, data) = Run(BgaScan.MakeVoxels(24, 24, 24, 24, 30, -1), 6);
		Assert.All(Enumerable.Range(0, 6), j => Assert.Equal(24, VoiCenterZ(data, j)));
		Assert.Equal(72 * Vz, Joint(data, 5).Voi.X + Joint(data, 5).Voi.SizeX / 2);

		var (_, empty) = Run(BgaScan.MakeVoxels(), 6);
		// With no balls, the slice and the VOIs fall to 20, the value Run passes to MakeData, so
		// CenterZ is 3.5 * 0.0625 = 0.21875.
		Assert.Equal(-(20 - 23.5) * Vz, empty.Slice.Infos.CenterZ);
		Assert.All(Enumerable.Range(0, 6), j => Assert.Equal(20, VoiCenterZ(empty, j)));
	}

	[Fact]
	public void MissingVolumeAndCancellationStopTheRun()
	{
		ZLocBGA_1_0 algorithm = Program.CreateAlgorithm();
		algorithm.ExchangeData = new SlicerData { Reference = new Reference(), InspectionItems = BgaScan.MakeItems(6) };
		// Without a Volume, Execute throws; the same instance then meets an already cancelled
		// token.
		Assert.Throws<ArgumentException>(() => algorithm.Execute());

		SlicerData data = BgaScan.MakeData(BgaScan.MakeVoxels(Tilted), 6, 20);
		data.CancellationToken = new CancellationToken(true);
		algorithm.ExchangeData = data;
		algorithm.TuningParameters.ToleranceNumSlicesFindAnchor.Value = 16;
		Assert.ThrowsAny<OperationCanceledException>(() => algorithm.Execute());
	}

	[Fact]
	public void FindBallOptionsDropDistractorsAndKeepTheBall()
	{
		ushort[] touching = BgaScan.MakeVoxels(24);
		PaintBlock(touching, 6, 11, 10, 30);
		// A dark column over rows 6-11 and columns 10-30 pulls the VOI off slice 24 unless
		// RemoveTouchingROI is on.
		Assert.NotEqual(24, VoiCenterZ(Run(touching, 1).Item2, 0));
		Assert.Equal(24, VoiCenterZ(Run(touching, 1, p => p.RemoveTouchingROI.Value = true).Item2, 0));

		ushort[] small = BgaScan.MakeVoxels(24);
		PaintBlock(small, 30, 32, 12, 14);
		// The 3-by-3 block pulls the VOI off slice 24 until BallMinArea is 5.
		Assert.NotEqual(24, VoiCenterZ(Run(small, 1).Item2, 0));
		Assert.Equal(24, VoiCenterZ(Run(small, 1, p => p.BallMinArea.Value = 5).Item2, 0));

		Action<ZLocBGATuningParameters_1_0> lowThreshold = p => p.BallThresh.Value = 0.1;
		// A 0.1 threshold alone drops the VOI to slice 20.
		Assert.Equal(20, VoiCenterZ(Run(BgaScan.MakeVoxels(24), 1, lowThreshold).Item2, 0));
		// + combines both delegates, which run in order; BallFilter 31 brings the VOI back to
		// slice 24.
		Assert.Equal(24, VoiCenterZ(Run(BgaScan.MakeVoxels(24), 1, lowThreshold + (p => p.BallFilter.Value = 31)).Item2, 0));
	}
}
