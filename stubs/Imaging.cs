// Stand-in for the host SDK's inspection items, 3-D box tools and HALCON glue.
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Media.Media3D;
using Cytatec.GraphicsProcessing;
using Cytatec.GraphicsProcessing.Geometry;
using HalconDotNet;

namespace Cytatec.Algorithms.Imaging
{
	public interface IFrameInspectionItem
	{
		Contour ROI { get; }
		PointD Location { get; }
	}

	public class VolumeInspectionItem : IFrameInspectionItem
	{
		public Contour ROI { get; set; }
		public PointD Location { get; set; }
		public Rect3D Voi { get; set; }
		public Rect3D VoiV { get; set; }
	}

	public class ZFiducialInspectionItem : VolumeInspectionItem
	{
		public static void UpdateVOI(VolumeInspectionItem item, Rect3D voi)
		{
			item.Voi = voi;
		}
	}
}

namespace Cytatec.Algorithms.Media3D
{
	public static class Rect3DUtils
	{
		public static Point3D[] GetCorners(Rect3D r)
		{
			return (from i in Enumerable.Range(0, 8)
					select new Point3D(r.X + (i & 1) * r.SizeX, r.Y + (i >> 1 & 1) * r.SizeY, r.Z + (i >> 2) * r.SizeZ)).ToArray();
		}

		public static Rect3D CreateEnclosing(Point3D[] points)
		{
			double x = points.Min(p => p.X), y = points.Min(p => p.Y), z = points.Min(p => p.Z);
			return new Rect3D(x, y, z, points.Max(p => p.X) - x, points.Max(p => p.Y) - y, points.Max(p => p.Z) - z);
		}
	}
}

namespace Cytatec.Algorithms.Halcon
{
	public static class HalconExtensions
	{
		public static HObject ToHObject(this Frame frame, bool copyData)
		{
			double[,] gray = new double[frame.Height, frame.Width];
			for (int r = 0; r < frame.Height; r++)
			{
				for (int c = 0; c < frame.Width; c++)
				{
					gray[r, c] = frame[c, r];
				}
			}
			return new HObject(new HElem(from r in Enumerable.Range(0, frame.Height) from c in Enumerable.Range(0, frame.Width) select (r, c), gray));
		}

		public static GraphicsPath ToGraphicsPath(this HObject obj)
		{
			GraphicsPath path = new GraphicsPath();
			foreach (HElem e in obj.Elems)
			{
				foreach (var run in e.Runs())
				{
					path.AddRectangle(new System.Drawing.RectangleF(run.C0, run.R, run.C1 - run.C0 + 1, 1));
				}
			}
			return path;
		}
	}
}
