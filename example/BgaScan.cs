/*
 * Builds a synthetic ball grid array scan for the example. The scan is a 96 × 64 × 48 block of
 * bright voxels holding up to six dark spheres on a 3 × 2 grid, each centred on a slice of its
 * own. MakeVoxels paints the spheres, and MakeItems gives each joint a square region around the
 * same centre, in pixels and in millimetres. MakeData wraps the voxels, the items and a reference
 * distance from a start slice into SlicerData. Ball j and item j share the centre BallCenter(j).
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Cytatec.Algorithms;
using Cytatec.Algorithms.Imaging;
using Cytatec.GraphicsProcessing.Geometry;
using Cytatec.GraphicsProcessing.Library;

namespace Cytatec.ZLocator.Example
{
	public static class BgaScan
	{
		public const int XSize = 96, YSize = 64, ZSize = 48, BallRadius = 6, RoiHalfSize = 7;
		public const ushort Background = 50000, Dark = 10000;
		public static readonly Vector3D VoxelSize = new Vector3D(0.0625, 0.0625, 0.0625);

		/// <summary>
		/// Joints fill the grid left to right, then downward: joint 4 gives column 4 % 3 = 1 and
		/// row 4 / 3 = 1, so (48, 44).
		/// </summary>
		public static PointD BallCenter(int joint) => new PointD(24 + 24 * (joint % 3), 20 + 24 * (joint / 3));

		/// <summary>
		/// The slice rises by one per column and by one per row, so joints 0 to 5 give 22, 23, 24,
		/// 23, 24, 25.
		/// </summary>
		public static int TiltedSlice(int joint) => 22 + joint % 3 + joint / 3;

		public static ushort[] MakeVoxels(params int[] ballSlices)
		{
			ushort[] voxels = Enumerable.Repeat(Background, XSize * YSize * ZSize).ToArray();
			for (int j = 0; j < ballSlices.Length; j++)
			{
				// A negative slice leaves that joint without a ball, while later joints keep their
				// places on the grid.
				if (ballSlices[j] >= 0)
				{
					PaintBall(voxels, BallCenter(j).X, BallCenter(j).Y, ballSlices[j], BallRadius);
				}
			}
			return voxels;
		}

		public static void PaintBall(ushort[] voxels, double x, double y, double z, double radius)
		{
			for (int k = 0; k < ZSize; k++)
			{
				for (int r = 0; r < YSize; r++)
				{
					for (int c = 0; c < XSize; c++)
					{
						if ((c - x) * (c - x) + (r - y) * (r - y) + (k - z) * (k - z) <= radius * radius)
						{
							// X varies fastest, then Y, then Z, so slice k starts at k × 96 × 64.
							voxels[(k * YSize + r) * XSize + c] = Dark;
						}
					}
				}
			}
		}

		public static List<VolumeInspectionItem> MakeItems(int count)
		{
			double h = RoiHalfSize;
			return (from j in Enumerable.Range(0, count)
					let c = BallCenter(j)
					select new VolumeInspectionItem
					{
						Location = c,
						ROI = new PolygoneContour(new[] { new Point(c.X - h, c.Y - h), new Point(c.X + h, c.Y - h), new Point(c.X + h, c.Y + h), new Point(c.X - h, c.Y + h) }),
						VoiV = new Rect3D(c.X - h, c.Y - h, 0, 2 * h, 2 * h, 0),
						Voi = new Rect3D((c.X - h) * VoxelSize.X, (c.Y - h) * VoxelSize.Y, 0, 2 * h * VoxelSize.X, 2 * h * VoxelSize.Y, 0)
					}).ToList();
		}

		public static SlicerData MakeData(ushort[] voxels, int joints, int startSlice)
		{
			return new SlicerData
			{
				Volume = new Volume(XSize, YSize, ZSize, VoxelSize, voxels),
				Reference = new Reference { Distance = (ZSize / 2 - startSlice) * VoxelSize.Z },
				InspectionItems = MakeItems(joints)
			};
		}
	}
}
