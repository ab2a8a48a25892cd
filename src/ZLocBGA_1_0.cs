/*
 * Locates the depth of a ball grid array in a reconstructed volume and delivers one slice through
 * the balls. ExecuteCore estimates a start slice from the volume center and the reference
 * distance, then FindZMapData scans a window of slices around it, calling FindBall per joint and
 * slice to segment a dark ball, and reduces the hits to per-joint median positions and a median
 * anchor slice. Without warpage compensation the anchor slice is returned; with it a plane or
 * quadratic z(x,y) is fitted through the joint centers, and GetDewarpedFrame stitches tiles taken
 * from different slices. AddVOI then recenters each joint's volume of interest, and the fields
 * filled during the scan feed the tuning overlay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using HalconDotNet;

using Cytatec.Algorithms;
using Cytatec.Algorithms.Halcon;
using Cytatec.Algorithms.Imaging;
using Cytatec.Algorithms.Media3D;
using Cytatec.Common;
using Cytatec.Common.Utils;
using Cytatec.Common.Windows.Forms.Rendering;
using Cytatec.GraphicsProcessing;
using Cytatec.GraphicsProcessing.Geometry;
using Cytatec.GraphicsProcessing.Imaging;
using Cytatec.GraphicsProcessing.Library;
using Cytatec.GraphicsProcessing.Utils;
using Cytatec.Imaging.Rendering;

using Color = System.Drawing.Color;

namespace Cytatec.ZLocator
{
	/// <summary>
	/// Runs as a slicer algorithm whose single output is the frame passed to OnSliceReady at the
	/// end of ExecuteCore.
	/// </summary>
	[AlgorithmDescription("ZLocBGA", "BGA ZLocator", typeof(ISlicerData), isCustomized: true, 1, 2, 0, 1, DevelopmentStage.Approved)]
	public class ZLocBGA_1_0 : AlgorithmBase<ISlicerData, ZLocBGATuningParameters_1_0>, ISlicerAlgorithmEx, ISlicerAlgorithm, IAlgorithm<ISlicerData>, IAlgorithm, ITuningStepOwner, IDisposable
	{
		/// <summary>
		/// One entry per slice of the search window, indexed by z - zStart, holding the
		/// concatenated ball regions found in that slice; entries for slices outside the volume
		/// stay empty so the overlay can index any slice of the window.
		/// </summary>
		private HObject[] BallSliceRegions;

		/// <summary>
		/// One rectangle per inspection item, the joint contour widened by JointSize, kept in
		/// unclipped image coordinates.
		/// </summary>
		private HObject[] rois;

		/// <summary>
		/// Per joint, the median ball pixel column and row, with Y flipped to count up from the
		/// bottom row (YSize - 1 - row); the overlay and GetDewarpedFrame flip it back.
		/// </summary>
		private PointD[] centersXY;

		/// <summary>
		/// Search window in slice indices, zEnd exclusive; both stay -1 until FindZMapData has run,
		/// which is what the overlay tests for.
		/// </summary>
		private int zStart = -1;
		private int zEnd = -1;

		/// <summary>
		/// Holds the initial slice estimate and, once FindZMapData returns, the median anchor slice
		/// that ExecuteCore outputs.
		/// </summary>
		private int offset = -1;

		public ZLocBGA_1_0()
		{

		}

		protected override IList<TuningStep> GetTuningSteps()
		{
			// The first step owns the segmentation parameters and shows GetFindAnchorOverlay per
			// frame; the second step only needs the warpage parameters and draws nothing.
			return new TuningStep[2]
			{
				new MultiFrameTuningStep(this, "Find Anchor Slice", new TuningParameter[] {
					base.TuningParameters.BallDil,
					base.TuningParameters.BallMinCircularity,
					base.TuningParameters.BallMinArea,
					base.TuningParameters.BallOpening,
					base.TuningParameters.RemoveTouchingROI,
					base.TuningParameters.BallThresh,
					base.TuningParameters.BallFilter,
					base.TuningParameters.JointSize,
					base.TuningParameters.ToleranceNumSlicesFindAnchor,
					base.TuningParameters.ApproxPinCenter

				}, GetFindAnchorOverlay),

				new TuningStep(this, "Warpage compensation", new TuningParameter[3] {

					base.TuningParameters.WarpageFlexibility,
					base.TuningParameters.WarpageMode,
					base.TuningParameters.WarpageCompensationEnabled }, () => EmptyOverlays)
			};
		}

		public IRenderingItem[] GetFindAnchorOverlay(Frame f)
		{
			List<IRenderingItem> list = new List<IRenderingItem>();

			// The window fields are checked before any per-slice array is touched.
			if (zStart != -1 && zEnd != -1)
			{
				// Converts the frame's physical CenterZ back to a slice index. It is the inverse
				// of the CenterZ formula in ExecuteCore.
				int sliceAt = (int)(base.ExchangeData.Volume.ZSize - f.Infos.CenterZ / base.ExchangeData.Volume.VoxelSize.Z - (base.ExchangeData.Volume.ZSize - 1.0) / 2.0 - 1.0);

				// sliceAt must lie in [zStart, zEnd) so that sliceAt - zStart is a valid index
				// into BallSliceRegions, whose length is zEnd - zStart.
				if (sliceAt >= zStart && sliceAt < zEnd && f.Infos.Items.Count == 6)
				{
					foreach (HObject roi in rois)
					{
						list.Add(new PathOutlineMarker(roi.ToGraphicsPath(), Color.Red));
					}

					if (BallSliceRegions != null && BallSliceRegions.Length != 0)
					{
						list.Add(new PathOutlineMarker(BallSliceRegions[sliceAt - zStart].ToGraphicsPath(), Color.GreenYellow));
					}

					int yHeight = base.ExchangeData.Volume.YSize;

					foreach (PointD p in centersXY)
					{
						// Centers are stored bottom-up, so the row is flipped back to image
						// coordinates before drawing.
						list.Add(new CrossMarker(10, new PointF((float)p.X, (float)(yHeight - 1.0 - p.Y)), 1, Color.GreenYellow));
					}

					// offset equals the refined anchor slice after ExecuteCore, so this labels the
					// slice that was actually chosen.
					if (sliceAt == offset)
					{
						Font font = new Font(Control.DefaultFont.FontFamily, 36f);
						list.Add(new TextMarker("Most Centered Slice", new PointF(15f, 30f), font, Color.Green));
					}

					// Repeats the initial estimate from ExecuteCore, marking where the search
					// started before refinement.
					if (sliceAt == (int)(base.ExchangeData.Volume.ZSize / 2.0 - base.ExchangeData.Reference.Distance / base.ExchangeData.Volume.VoxelSize.Z) - TuningParameters.ApproxPinCenter.Value)
					{
						var font = new Font(Control.DefaultFont.FontFamily, 36f);
						list.Add(new TextMarker("System/User Reference Slice", new PointF(15f, 80f), font, Color.Green));
					}

				}

			}

			return list.ToArray();
		}

		protected override void CleanUp()
		{

		}

		protected override void ExecuteCore()
		{
			if (base.ExchangeData.Volume == null)
			{
				throw new ArgumentException("no volume bound to ZLocator");
			}

			// Initial estimate: the middle slice, moved by the reference distance converted to
			// slices, minus ApproxPinCenter. Example: ZSize 200, Distance 0.5 and VoxelSize.Z 0.01
			// give 100 - 50 = 50, and ApproxPinCenter 5 yields slice 45.
			offset = (int)(base.ExchangeData.Volume.ZSize / 2.0 - base.ExchangeData.Reference.Distance / base.ExchangeData.Volume.VoxelSize.Z) - base.TuningParameters.ApproxPinCenter.Value;

			FindZMapData(offset, out double[] centersZ, out int bestZOffs);

			// From here on offset is the median anchor slice; the overlay and the CenterZ below
			// both use this refined value.
			offset = bestZOffs;

			Frame frame = null;
			if (!base.TuningParameters.WarpageCompensationEnabled.Value)
			{
				frame = base.ExchangeData.Volume.GetSlices(new Rect3D(0.0, 0.0, offset, base.ExchangeData.Volume.XSize, base.ExchangeData.Volume.YSize, 1.0), Quaternion.Identity, CancellationToken.None).FirstOrDefault();
			}
			else
			{
				// Clears any earlier joint-count error so that a message only shows when this run
				// sets it again.
				base.TuningParameters.WarpageMode.ValidationResult = new TuningParameter.Validation(TuningParameter.Validation.HighlightMode.Nothing, null);
				PolynomFit<PointD> zmap = null;
				if (base.TuningParameters.WarpageMode.Value == "PolynomialSecondDegree")
				{
					// The quadratic has six coefficients, so it is only attempted with at least
					// six joints; otherwise zmap stays null and the plane fit below takes over.
					if (base.ExchangeData.InspectionItems.Count() >= 6)
					{
						zmap = new PolynomFit<PointD>(centersXY, centersZ, p => p.X * p.X, p => p.Y * p.Y, p => p.X * p.Y, p => p.X, p => p.Y, p => 1.0);
					}
					else
					{
						base.TuningParameters.WarpageMode.ValidationResult = new TuningParameter.Validation(TuningParameter.Validation.HighlightMode.Error, "A minimum number of 6 joints is required!");
					}
				}
				if (zmap == null)
				{
					// The error is flagged, but the plane is still built; Solve may then fail and
					// fall back to the flat anchor slice.
					if (base.ExchangeData.InspectionItems.Count() < 3)
					{
						base.TuningParameters.WarpageMode.ValidationResult = new TuningParameter.Validation(TuningParameter.Validation.HighlightMode.Error, "A minimum number of 3 joints is required!");
					}

					zmap = new PolynomFit<PointD>(centersXY, centersZ, p => p.X, p => p.Y, p => 1.0);
				}

				try
				{
					zmap.Solve();

				}
				catch (Exception)
				{
					// A failed fit leaves zmap null, and the lambda below then returns offset for
					// every tile, giving a flat slice.
					zmap = null;
				}
				// At least a 2 x 2 tile grid is used even when WarpageFlexibility is lower.
				int tiles = Math.Max(2, base.TuningParameters.WarpageFlexibility.Value);
				frame = GetDewarpedFrame(tiles, tiles, p => (int)Math.Round(zmap?.ComputeValue(new PointD(p.X, p.Y)) ?? offset));
			}

			// Converts the anchor slice into a physical Z relative to the volume center. Example:
			// ZSize 101, offset 40, VoxelSize.Z 0.01 gives -(40 - 50) * 0.01 = 0.1.
			frame.Infos.CenterZ = -(offset - (base.ExchangeData.Volume.ZSize - 1.0) / 2.0) * base.ExchangeData.Volume.VoxelSize.Z;

			// Must follow FindZMapData, which filled centersXY and the per-joint Z used here.
			AddVOI(centersXY, centersZ);
			base.ExchangeData.OnSliceReady(frame);
		}

		private void AddVOI(PointD[] centersXY, double[] centersZ)
		{
			if (base.ExchangeData?.Volume == null)
			{
				return;
			}
			// Matrix3D is a struct, so inverting the local copy leaves the volume's matrix
			// unchanged; the inverse maps the voxel-space corners below.
			Matrix3D mat = base.ExchangeData.Volume.Matrix;
			mat.Invert();
			// Updates only when there is one center per inspection item; otherwise the VOIs are
			// left unchanged.
			if (centersZ.Length == centersXY.Length && centersXY.Length == base.ExchangeData.InspectionItems.Count())
			{
				for (int i = 0; i < base.ExchangeData.InspectionItems.Count(); i++)
				{
					if (base.ExchangeData.InspectionItems.ElementAt(i) is VolumeInspectionItem volumeInspectionItem)
					{
						Rect3D voiV = volumeInspectionItem.VoiV;
						// A VOI without depth gets one equal to the mean of its X and Y sizes,
						// converted to slices.
						if (voiV.SizeZ == 0.0)
						{
							voiV.SizeZ = (volumeInspectionItem.Voi.SizeX + volumeInspectionItem.Voi.SizeY) / 2.0 / base.ExchangeData.Volume.VoxelSize.Z;
						}
						voiV.Z = centersZ[i] - voiV.SizeZ / 2.0;
						voiV.Y = centersXY[i].Y - voiV.SizeY / 2.0;
						voiV.X = centersXY[i].X - voiV.SizeX / 2.0;
						// The box is centered on the joint's found center, its eight corners are
						// mapped and the axis-aligned box enclosing them becomes the new VOI.
						Point3D[] corners = Rect3DUtils.GetCorners(voiV);
						mat.Transform(corners);
						Rect3D voi = Rect3DUtils.CreateEnclosing(corners);
						ZFiducialInspectionItem.UpdateVOI(volumeInspectionItem, voi);
					}
				}
			}
		}

		/// <summary>
		/// Segments one ball inside the rectangle (r1, c1)-(r2, c2) of one slice; ball is returned
		/// in full-image coordinates and stays empty when the rectangle is degenerate or nothing
		/// passes the filters.
		/// </summary>
		protected void FindBall(double r1, double c1, double r2, double c2, HObject roi, HObject Image, out HObject ball, out HObject localImg)
		{
			HObject ho_ImageReduced = null;
			HObject ho_ImageMean = null;
			HOperatorSet.GenEmptyObj(out localImg);

			HOperatorSet.GenEmptyObj(out ball);

			HOperatorSet.GenEmptyObj(out ho_ImageReduced);
			HOperatorSet.GenEmptyObj(out ho_ImageMean);

			if (r1 < r2 && c1 < c2)
			{
				ho_ImageReduced.Dispose();
				HOperatorSet.ReduceDomain(Image, roi, out ho_ImageReduced);
				// Cropping shifts coordinates to the rectangle's corner, which is why the region
				// is moved back by (r1, c1) after filling.
				HOperatorSet.CropDomain(ho_ImageReduced, out localImg);

				// The threshold is a fraction of the full 16-bit range; balls are taken as the
				// dark pixels, either against a local mean (dynamic) or absolutely from 0 up to t.
				double t = ushort.MaxValue * base.TuningParameters.BallThresh.Value;
				ho_ImageReduced.Dispose();

				if (base.TuningParameters.BallFilter.Value > base.TuningParameters.BallFilter.MinValue)
				{
					ho_ImageMean.Dispose();
					HOperatorSet.MeanImage(localImg, out ho_ImageMean, base.TuningParameters.BallFilter.Value, base.TuningParameters.BallFilter.Value);

					HOperatorSet.DynThreshold(localImg, ho_ImageMean, out ho_ImageReduced, t, "dark");
				}
				else
				{
					HOperatorSet.Threshold(localImg, out ho_ImageReduced, 0, t);
				}
				HOperatorSet.FillUp(ho_ImageReduced, out ball);
				HOperatorSet.MoveRegion(ball, out ball, r1, c1);

				// Drops every connected part that shares more than one pixel with the ROI's inner
				// border, so structures cut by the rectangle are not taken as the ball.
				if (base.TuningParameters.RemoveTouchingROI.Value)
				{
					HOperatorSet.Boundary(roi, out HObject ho_RoiBoundary, "inner");
					HOperatorSet.Connection(ball, out HObject ho_ConnectedRegions);
					HOperatorSet.GenEmptyObj(out HObject ho_disturbingRegions);
					for (int j = 1; j <= ho_ConnectedRegions.CountObj(); j++)
					{
						HOperatorSet.Intersection(ho_ConnectedRegions[j], ho_RoiBoundary, out HObject ho_IR);
						HOperatorSet.AreaCenter(ho_IR, out HTuple hv_Area, out HTuple hv_Row, out HTuple hv_Column);
						if (hv_Area.Length > 0 && hv_Area.D > 1.0)
						{
							HOperatorSet.ConcatObj(ho_disturbingRegions, ho_ConnectedRegions[j], out ho_disturbingRegions);
						}
						ho_IR.Dispose();
					}
					HOperatorSet.Union1(ho_disturbingRegions, out ho_disturbingRegions);
					HOperatorSet.Difference(ball, ho_disturbingRegions, out ball);
					ho_RoiBoundary.Dispose();
					ho_ConnectedRegions.Dispose();
					ho_disturbingRegions.Dispose();
				}

				if (base.TuningParameters.BallOpening.Value > 0)
				{
					ho_ImageReduced.Dispose();
					ho_ImageReduced = ball.CopyObj(1, -1);
					ball.Dispose();
					HOperatorSet.OpeningCircle(ho_ImageReduced, out ball, base.TuningParameters.BallOpening.Value);
				}
				ho_ImageReduced.Dispose();
				HOperatorSet.Connection(ball, out ho_ImageReduced);
				if (base.TuningParameters.BallMinArea.Value > 0 || base.TuningParameters.BallMinCircularity.Value > 0.0)
				{
					// Area limits scale with the larger side of the first item's ROI. Example:
					// roiSize 40 and BallMinArea 10 give a minimum of 10 * 1600 / 100 = 160 pixels
					// and a maximum of 6400.
					double roiSize = Math.Max(base.ExchangeData.InspectionItems.ElementAt(0).ROI.Bounds.Width, base.ExchangeData.InspectionItems.ElementAt(0).ROI.Bounds.Height);
					HOperatorSet.SelectShape(ho_ImageReduced, out ho_ImageReduced, new string[2]
					{
						"area",
						"circularity"
					}, "and", new double[2]
					{
						base.TuningParameters.BallMinArea.Value * roiSize * roiSize / 100.0,
						base.TuningParameters.BallMinCircularity.Value
					}, new double[2]
					{
						4.0 * roiSize * roiSize,
						1.0
					});
				}
				ball.Dispose();
				// Keeps only the largest remaining component as the ball.
				HOperatorSet.SelectShapeStd(ho_ImageReduced, out ball, "max_area", 100);
				if (base.TuningParameters.BallDil.Value > 0.0)
				{
					ho_ImageReduced.Dispose();
					HOperatorSet.DilationCircle(ball, out ho_ImageReduced, base.TuningParameters.BallDil.Value);
					ball.Dispose();
					ball = ho_ImageReduced.CopyObj(1, 1);
				}
				ho_ImageReduced.Dispose();
				// After dilation the ball is clipped to the ROI and reduced again to its largest
				// part, so a single region is returned.
				HOperatorSet.Intersection(roi, ball, out ho_ImageReduced);
				ho_ImageMean.Dispose();
				HOperatorSet.Connection(ho_ImageReduced, out ho_ImageMean);
				ball.Dispose();
				HOperatorSet.SelectShapeStd(ho_ImageMean, out ball, "max_area", 100);
			}

			ho_ImageReduced.Dispose();
			ho_ImageMean.Dispose();
		}

		private Frame GetDewarpedFrame(int rows, int cols, Func<System.Windows.Point, int> zmap)
		{
			// The tile counts are recomputed from the integer tile sizes, rows from XSize and cols
			// from YSize, so that the leftover pixels go into the last tile.
			int tileWidth = base.ExchangeData.Volume.XSize / cols;
			int tileHeight = base.ExchangeData.Volume.YSize / rows;
			// Example: XSize 1000 with 3 tiles gives tileWidth 333 and 3 tiles, the last 334 wide.
			rows = base.ExchangeData.Volume.XSize / tileWidth;
			cols = base.ExchangeData.Volume.YSize / tileHeight;
			Frame frame = null;

			List<(CRegion, int)> roiList = new List<(CRegion, int)>();
			for (int col = 0; col < cols; col++)
			{
				for (int row = 0; row < rows; row++)
				{
					CRegion roi = new CRegion(col * tileWidth, row * tileHeight, (col == cols - 1) ? (tileWidth + base.ExchangeData.Volume.XSize % cols) : tileWidth, (row == rows - 1) ? (tileHeight + base.ExchangeData.Volume.YSize % rows) : tileHeight);
					// The tile center is flipped to the bottom-up Y convention of centersXY before
					// the Z map is evaluated.
					int zOfs = zmap(new System.Windows.Point(roi.Center.X, base.ExchangeData.Volume.YSize - 1 - roi.Center.Y));
					roiList.Add((roi, zOfs));
				}
			}

			// Grouping tiles by slice index means each distinct slice is read from the volume
			// once.
			foreach (var roigrp in from r in roiList
									group r by r.Item2)
			{
				// The slice index is clamped to [0, ZSize - 1] so a fit that extrapolates beyond
				// the volume still reads a valid slice.
				using (Frame f = base.ExchangeData.Volume.GetSlices(new Rect3D(0.0, 0.0, Math.Min(base.ExchangeData.Volume.ZSize - 1, Math.Max(0, roigrp.Key)), base.ExchangeData.Volume.XSize, base.ExchangeData.Volume.YSize, 1.0), Quaternion.Identity, CancellationToken.None).FirstOrDefault())
				{
					foreach (CRegion tile in roigrp.Select(r => r.Item1))
					{
						// The output frame is created from the first slice that is read and takes
						// its infos; ExecuteCore then overwrites CenterZ.
						if (frame == null && f != null)
						{
							frame = Frame.CreateFromCommonImage(f.CreateNew(), isStolenBuf: false);
							frame.Infos.CopyFrom(f.Infos);
						}
						ICommonImage source = f?.CreateROI(tile);
						ICommonImage target = frame?.CreateROI(tile);
						if (base.TuningParameters.WarpageDebug.Value)
						{
							// In debug mode each tile is filled with its slice index instead of
							// image data, showing the Z map as a staircase.
							target.Set(roigrp.Key);
						}
						else if (source != null && target != null)
						{
							source.Copy(target);
						}
						else if (target != null)
						{
							// A tile whose source slice could not be read is zeroed.
							target.SetZero();
						}
					}
				}
			}
			return frame;
		}

		private Contour WidenContour(IFrameInspectionItem item, double factor)
		{
			// Scales the ROI polygon about the item's Location. Example: factor 1.5 puts each
			// vertex one and a half times as far from Location.
			Matrix m = Matrix.Identity;
			m.ScaleAtPrepend(factor, factor, item.Location.X, item.Location.Y);
			return new PolygoneContour(item.ROI.Select(p => m.Transform(new System.Windows.Point(p.X, p.Y))));
		}

		private void FindZMapData(int startSliceIndex, out double[] centersZ, out int bestZMatch)
		{
			bestZMatch = startSliceIndex;
			int tolerance = base.TuningParameters.ToleranceNumSlicesFindAnchor.Value;
			// With tolerance 5 and start 45 the scan covers slices 40 to 49; zEnd itself is
			// excluded.
			zStart = bestZMatch - tolerance;
			zEnd = bestZMatch + tolerance;
			HObject sliceImage = null;
			HObject roiUnion = null;

			try
			{
				HOperatorSet.GenEmptyRegion(out roiUnion);
				int jointCount = base.ExchangeData.InspectionItems.Count();
				// Regions from an earlier run are disposed before the arrays are replaced.
				rois?.ToList().ForEach(r => r?.Dispose());
				rois = new HObject[jointCount];
				HTuple[] tops = new HTuple[jointCount];
				HTuple[] lefts = new HTuple[jointCount];
				HTuple[] bottoms = new HTuple[jointCount];
				HTuple[] rights = new HTuple[jointCount];
				for (int i = 0; i < jointCount; i++)
				{
					IFrameInspectionItem item = base.ExchangeData.InspectionItems.ElementAt(i);
					RectangleF box = RectTools.CreateEnclosing(WidenContour(item, TuningParameters.JointSize.Value).Select(p => new PointF((float)p.X, (float)p.Y)).ToArray());
					// The rectangle bounds passed to FindBall are clipped to the image, while rois
					// keeps the unclipped rectangle.
					tops[i] = (double)((box.Top >= 0f) ? box.Top : 0f);
					lefts[i] = (double)((box.Left >= 0f) ? box.Left : 0f);
					bottoms[i] = (double)((box.Bottom < base.ExchangeData.Volume.YSize) ? box.Bottom : (base.ExchangeData.Volume.YSize - 1f));
					rights[i] = (double)((box.Right < base.ExchangeData.Volume.XSize) ? box.Right : (base.ExchangeData.Volume.XSize - 1f));
					HOperatorSet.GenRectangle1(out HObject rectangle, box.Top, box.Left, box.Bottom, box.Right);
					rois[i] = rectangle.CopyObj(1, -1);
					HOperatorSet.Union2(roiUnion, rectangle, out HObject union);
					roiUnion.Dispose();
					roiUnion = union;
					rectangle.Dispose();
				}
				List<int>[] ballColumns = new List<int>[jointCount];
				List<int>[] ballRows = new List<int>[jointCount];
				List<int>[] ballSlices = new List<int>[jointCount];
				for (int j = 0; j < jointCount; j++)
				{
					ballColumns[j] = new List<int>();
					ballRows[j] = new List<int>();
					ballSlices[j] = new List<int>();
				}
				BallSliceRegions?.ToList().ForEach(r => r?.Dispose());
				BallSliceRegions = new HObject[zEnd - zStart];
				for (int z = zStart; z < zEnd; z++)
				{
					HOperatorSet.GenEmptyObj(out BallSliceRegions[z - zStart]);
					// Cancellation is checked once per slice, and this scan is the costly part of
					// the run.
					base.ExchangeData.CancellationToken.ThrowIfCancellationRequested();
					if (0 <= z && z < base.ExchangeData.Volume.ZSize)
					{
						using (Frame frame = base.ExchangeData.Volume.GetSlices(new Rect3D(0.0, 0.0, z, base.ExchangeData.Volume.XSize, base.ExchangeData.Volume.YSize, 1.0), Quaternion.Identity, base.ExchangeData.CancellationToken).FirstOrDefault())
						{
							if (frame != null)
							{
								sliceImage = frame.ToHObject(copyData: false);
								for (int i = 0; i < jointCount; i++)
								{
									FindBall(tops[i], lefts[i], bottoms[i], rights[i], rois[i], sliceImage, out HObject ball, out HObject localImg);
									HOperatorSet.GetRegionPoints(ball, out HTuple GRow, out HTuple GColumn);
									// An empty ball yields no points; otherwise every ball pixel
									// adds one column and one row, so the two lists stay the same
									// length.
									if (GRow.Length > 0 && GRow.D >= 0.0)
									{
										ballColumns[i].AddRange(GColumn.ToIArr());
										ballRows[i].AddRange(GRow.ToIArr());
										ballSlices[i].Add(z);
										HOperatorSet.ConcatObj(BallSliceRegions[z - zStart], ball, out BallSliceRegions[z - zStart]);
									}
									ball.Dispose();
									localImg.Dispose();
								}
								if (sliceImage != null)
								{
									sliceImage.Dispose();
								}
							}
						}
					}
				}
				centersXY = new PointD[jointCount];
				centersZ = new double[jointCount];
				int yHeight = base.ExchangeData.Volume.YSize;
				for (int m = 0; m < jointCount; m++)
				{
					if (ballColumns[m].Count > 0)
					{
						ballColumns[m].Sort();

						// Columns and rows are sorted separately, so the center is the per-axis
						// median; the same index is valid for rows because both lists have equal
						// counts.
						centersXY[m].X = ballColumns[m].ElementAt(ballColumns[m].Count / 2);
						ballRows[m].Sort();
						centersXY[m].Y = yHeight - 1 - ballRows[m].ElementAt(ballColumns[m].Count / 2);

						// Slices are appended in ascending z, so the list is already sorted and
						// this picks the median slice.
						centersZ[m] = ballSlices[m].ElementAt(ballSlices[m].Count / 2);


					}
					else
					{
						System.Windows.Rect bounds = base.ExchangeData.InspectionItems.ElementAt(m).ROI.Bounds;
						centersXY[m].X = bounds.Left + bounds.Width / 2.0;
						centersXY[m].Y = yHeight - 1.0 - (bounds.Top + bounds.Height / 2.0);

						// -1 marks a joint with no ball in any slice; it is replaced below.
						centersZ[m] = -1.0;
					}
				}

				List<double> foundZ = centersZ.ToList();
				foundZ.RemoveAll(z => z == -1.0);
				if (foundZ.Count > 0)
				{
					foundZ.Sort();
					// The anchor is the median of the found slices, the upper one when the count
					// is even.
					bestZMatch = (int)foundZ.ElementAt(foundZ.Count / 2);
					double halfExtent = 0.0;
					if (base.ExchangeData.Volume.XSize > base.ExchangeData.Volume.YSize)
					{
						halfExtent = base.ExchangeData.Volume.XSize * base.ExchangeData.Volume.VoxelSize.X / 2.0;
					}
					else
					{
						halfExtent = base.ExchangeData.Volume.YSize * base.ExchangeData.Volume.VoxelSize.Y / 2.0;
					}
					// Converts the height change over half the larger physical side at the fixed
					// tilt angle into slices; joints farther than this from the anchor are treated
					// as misdetections.
					double maxDeviation = Math.Round(halfExtent * Math.Tan(0.034906585039886591) / base.ExchangeData.Volume.VoxelSize.Z);
					for (int n = 0; n < jointCount; n++)
					{
						// Outliers and missing joints take the anchor slice, so they pull the
						// warpage fit toward it.
						if (Math.Abs(centersZ[n] - bestZMatch) > maxDeviation || centersZ[n] == -1.0)
						{
							centersZ[n] = bestZMatch;
						}
					}
				}
				else
				{
					for (int n = 0; n < jointCount; n++)
					{
						// Without any detection every joint sits on the start estimate, which
						// makes the warpage fit flat.
						centersZ[n] = bestZMatch;
					}
				}
			}
			catch (HalconException ex)
			{
				// HALCON failures are rethrown as AlgException carrying the original message.
				throw new AlgException("Couldn't find anchor slice - " + ex.Message);
			}
			finally
			{
				if (sliceImage != null)
				{
					sliceImage.Dispose();
				}
				if (roiUnion != null)
				{
					roiUnion.Dispose();
				}
			}
		}

		protected override void OnExchangeDataChanged()
		{
		}

		public IRenderingItem[] GetSummaryTuningOverlays()
		{
			return new IRenderingItem[0];
		}
	}
}
