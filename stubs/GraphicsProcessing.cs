// Stand-in for the host SDK's image processing: frames on 16-bit images, the scanned volume, geometry and polynomial fitting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;
using Cytatec.Algorithms.Imaging;
using Cytatec.GraphicsProcessing.Geometry;
using Cytatec.GraphicsProcessing.Imaging;
using MathNet.Numerics.LinearAlgebra;

namespace Cytatec.GraphicsProcessing
{
	public class FrameInfos
	{
		public double CenterZ { get; set; }
		public List<IFrameInspectionItem> Items { get; } = new List<IFrameInspectionItem>();

		public void CopyFrom(FrameInfos other)
		{
			CenterZ = other.CenterZ;
			Items.Clear();
			Items.AddRange(other.Items);
		}
	}

	public class Frame : IDisposable
	{
		private readonly CommonImage16 image;

		private Frame(CommonImage16 image)
		{
			this.image = image;
		}

		public FrameInfos Infos { get; } = new FrameInfos();
		public int Width => image.Width;
		public int Height => image.Height;
		public ushort this[int x, int y] => image[x, y];

		public static Frame CreateFromCommonImage(ICommonImage image, bool isStolenBuf)
		{
			CommonImage16 source = (CommonImage16)image;
			if (isStolenBuf)
			{
				return new Frame(source);
			}
			CommonImage16 copy = new CommonImage16(source.Width, source.Height);
			source.Copy(copy);
			return new Frame(copy);
		}

		public ICommonImage CreateNew() => new CommonImage16(Width, Height);

		public ICommonImage CreateROI(CRegion region) => image.CreateROI(region.X, region.Y, region.Width, region.Height);

		public void Dispose() { }
	}

	public interface IVolume
	{
		int XSize { get; }
		int YSize { get; }
		int ZSize { get; }
		Vector3D VoxelSize { get; }
		Matrix3D Matrix { get; }
		IEnumerable<Frame> GetSlices(Rect3D rect, Quaternion rotation, CancellationToken cancellationToken);
	}
}

namespace Cytatec.GraphicsProcessing.Imaging
{
	public interface ICommonImage
	{
		void Set(double value);
		void SetZero();
		void Copy(ICommonImage target);
	}

	public class CommonImage16 : ICommonImage
	{
		private readonly ushort[] buffer;
		private readonly int stride;
		private readonly int origin;

		public CommonImage16(ushort[] buffer, int stride, int origin, int width, int height)
		{
			this.buffer = buffer;
			this.stride = stride;
			this.origin = origin;
			Width = width;
			Height = height;
		}

		public CommonImage16(int width, int height) : this(new ushort[width * height], width, 0, width, height) { }

		public int Width { get; }
		public int Height { get; }

		public ushort this[int x, int y]
		{
			get { return buffer[origin + y * stride + x]; }
			set { buffer[origin + y * stride + x] = value; }
		}

		public CommonImage16 CreateROI(int x, int y, int width, int height) => new CommonImage16(buffer, stride, origin + y * stride + x, width, height);

		public void Set(double value)
		{
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					this[x, y] = (ushort)value;
				}
			}
		}

		public void SetZero() => Set(0);

		public void Copy(ICommonImage target)
		{
			CommonImage16 image = (CommonImage16)target;
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					image[x, y] = this[x, y];
				}
			}
		}
	}
}

namespace Cytatec.GraphicsProcessing.Library
{
	public class Volume : IVolume
	{
		private readonly ushort[] voxels;

		public Volume(int xSize, int ySize, int zSize, Vector3D voxelSize, ushort[] voxels)
		{
			XSize = xSize;
			YSize = ySize;
			ZSize = zSize;
			VoxelSize = voxelSize;
			this.voxels = voxels;
		}

		public int XSize { get; }
		public int YSize { get; }
		public int ZSize { get; }
		public Vector3D VoxelSize { get; }
		public Matrix3D Matrix => new Matrix3D(1.0 / VoxelSize.X, 0, 0, 0, 0, 1.0 / VoxelSize.Y, 0, 0, 0, 0, 1.0 / VoxelSize.Z, 0, 0, 0, 0, 1);

		public IEnumerable<Frame> GetSlices(Rect3D rect, Quaternion rotation, CancellationToken cancellationToken)
		{
			int x0 = Math.Max(0, (int)rect.X), y0 = Math.Max(0, (int)rect.Y);
			int width = Math.Min(XSize, (int)(rect.X + rect.SizeX)) - x0, height = Math.Min(YSize, (int)(rect.Y + rect.SizeY)) - y0;
			for (int z = Math.Max(0, (int)Math.Ceiling(rect.Z)); z < ZSize && z + 1 <= rect.Z + rect.SizeZ; z++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				Frame frame = Frame.CreateFromCommonImage(new CommonImage16(voxels, XSize, (z * YSize + y0) * XSize + x0, width, height), isStolenBuf: false);
				frame.Infos.CenterZ = -(z - (ZSize - 1) / 2.0) * VoxelSize.Z;
				yield return frame;
			}
		}
	}
}

namespace Cytatec.GraphicsProcessing.Geometry
{
	public struct PointD
	{
		public PointD(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; set; }
		public double Y { get; set; }
	}

	public class CRegion
	{
		public CRegion(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public int X { get; }
		public int Y { get; }
		public int Width { get; }
		public int Height { get; }
		public PointD Center => new PointD(X + Width / 2, Y + Height / 2);
	}

	public abstract class Contour : IEnumerable<PointD>
	{
		private readonly List<PointD> points;

		protected Contour(IEnumerable<PointD> points)
		{
			this.points = points.ToList();
		}

		public Rect Bounds => new Rect(new Point(points.Min(p => p.X), points.Min(p => p.Y)), new Point(points.Max(p => p.X), points.Max(p => p.Y)));

		public IEnumerator<PointD> GetEnumerator() => points.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class PolygoneContour : Contour
	{
		public PolygoneContour(IEnumerable<Point> points) : base(points.Select(p => new PointD(p.X, p.Y))) { }
	}
}

namespace Cytatec.GraphicsProcessing.Utils
{
	public class PolynomFit<T>
	{
		private readonly T[] points;
		private readonly double[] values;
		private readonly Func<T, double>[] terms;
		private Vector<double> coefficients;

		public PolynomFit(T[] points, double[] values, params Func<T, double>[] terms)
		{
			this.points = points;
			this.values = values;
			this.terms = terms;
		}

		public void Solve()
		{
			Matrix<double> design = Matrix<double>.Build.Dense(points.Length, terms.Length, (i, j) => terms[j](points[i]));
			if (points.Length < terms.Length || design.Rank() < terms.Length)
			{
				throw new InvalidOperationException("The points can't determine the coefficients.");
			}
			coefficients = design.QR().Solve(Vector<double>.Build.DenseOfArray(values));
		}

		public double ComputeValue(T point) => terms.Select((term, j) => coefficients[j] * term(point)).Sum();
	}
}
