// Stand-in for the host SDK's common types: the algorithm exception, rectangle tools and the overlay markers that the host draws.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Cytatec.Common
{
	public class AlgException : Exception
	{
		public AlgException(string message) : base(message) { }
	}
}

namespace Cytatec.Common.Utils
{
	public static class RectTools
	{
		public static RectangleF CreateEnclosing(PointF[] points)
		{
			float left = points.Min(p => p.X), top = points.Min(p => p.Y);
			return new RectangleF(left, top, points.Max(p => p.X) - left, points.Max(p => p.Y) - top);
		}
	}
}

namespace Cytatec.Common.Windows.Forms.Rendering
{
	public interface IRenderingItem { }

	public class PathOutlineMarker : IRenderingItem
	{
		public PathOutlineMarker(GraphicsPath path, Color color)
		{
			Path = path;
			Color = color;
		}

		public GraphicsPath Path { get; }
		public Color Color { get; }
	}

	public class TextMarker : IRenderingItem
	{
		public TextMarker(string text, PointF location, Font font, Color color)
		{
			Text = text;
			Location = location;
			Font = font;
			Color = color;
		}

		public string Text { get; }
		public PointF Location { get; }
		public Font Font { get; }
		public Color Color { get; }
	}
}

namespace Cytatec.Imaging.Rendering
{
	using Cytatec.Common.Windows.Forms.Rendering;

	public class CrossMarker : IRenderingItem
	{
		public CrossMarker(int size, PointF center, int lineWidth, Color color)
		{
			Size = size;
			Center = center;
			LineWidth = lineWidth;
			Color = color;
		}

		public int Size { get; }
		public PointF Center { get; }
		public int LineWidth { get; }
		public Color Color { get; }
	}
}
