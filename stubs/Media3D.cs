// Stand-in for WPF's Media3D types (PresentationCore is not part of Mono): points, vectors, boxes and affine 3-D matrices.
using MathNet.Numerics.LinearAlgebra;

namespace System.Windows.Media.Media3D
{
	public struct Point3D
	{
		public Point3D(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
	}

	public struct Vector3D
	{
		public Vector3D(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
	}

	public struct Rect3D
	{
		public Rect3D(double x, double y, double z, double sizeX, double sizeY, double sizeZ)
		{
			X = x;
			Y = y;
			Z = z;
			SizeX = sizeX;
			SizeY = sizeY;
			SizeZ = sizeZ;
		}

		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
		public double SizeX { get; set; }
		public double SizeY { get; set; }
		public double SizeZ { get; set; }
	}

	public struct Quaternion
	{
		public static Quaternion Identity => new Quaternion();
	}

	public struct Matrix3D
	{
		/// <summary>
		/// Null for default(Matrix3D), so Invert and Transform then throw; WPF's default Matrix3D
		/// is the identity.
		/// </summary>
		private double[,] m;

		public Matrix3D(double m11, double m12, double m13, double m14, double m21, double m22, double m23, double m24, double m31, double m32, double m33, double m34, double offsetX, double offsetY, double offsetZ, double m44)
		{
			m = new double[,] { { m11, m12, m13, m14 }, { m21, m22, m23, m24 }, { m31, m32, m33, m34 }, { offsetX, offsetY, offsetZ, m44 } };
		}

		public void Invert()
		{
			Matrix<double> matrix = Matrix<double>.Build.DenseOfArray(m);
			if (matrix.Determinant() == 0.0)
			{
				throw new InvalidOperationException("The matrix is not invertible.");
			}
			m = matrix.Inverse().ToArray();
		}

		public void Transform(Point3D[] points)
		{
			for (int i = 0; i < points.Length; i++)
			{
				Point3D p = points[i];
				// Ignores the fourth column, so there is no perspective divide by w as WPF does
				// for non-affine matrices.
				points[i] = new Point3D(p.X * m[0, 0] + p.Y * m[1, 0] + p.Z * m[2, 0] + m[3, 0], p.X * m[0, 1] + p.Y * m[1, 1] + p.Z * m[2, 1] + m[3, 1], p.X * m[0, 2] + p.Y * m[1, 2] + p.Z * m[2, 2] + m[3, 2]);
			}
		}
	}
}
