// Stand-in for HALCON's .NET interface (licensed native code): regions, images and the operators that FindBall and FindZMapData call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HalconDotNet
{
	public class HalconException : Exception
	{
		public HalconException(string message) : base(message) { }
	}

	/// <summary>
	/// Holds only doubles here, while HALCON tuples can also hold integers and strings.
	/// </summary>
	public class HTuple
	{
		private readonly double[] values;

		internal HTuple(IEnumerable<double> values)
		{
			this.values = values.ToArray();
		}

		public int Length => values.Length;
		public double D => values[0];

		public int[] ToIArr() => values.Select(v => (int)v).ToArray();

		public static implicit operator HTuple(double value) => new HTuple(new[] { value });
		public static implicit operator double(HTuple tuple) => tuple.D;
	}

	internal sealed class HElem
	{
		internal readonly HashSet<(int R, int C)> Px;
		internal readonly double[,] Gray;

		internal HElem(IEnumerable<(int R, int C)> px, double[,] gray = null)
		{
			Px = new HashSet<(int R, int C)>(px);
			Gray = gray;
		}

		internal IEnumerable<(int R, int C)> Sorted => Px.OrderBy(p => p.R).ThenBy(p => p.C);

		internal IEnumerable<(int R, int C0, int C1)> Runs()
		{
			(int R, int C0, int C1)? run = null;
			foreach (var p in Sorted)
			{
				if (run.HasValue && run.Value.R == p.R && run.Value.C1 + 1 == p.C)
				{
					run = (p.R, run.Value.C0, p.C);
					continue;
				}
				if (run.HasValue)
				{
					yield return run.Value;
				}
				run = (p.R, p.C, p.C);
			}
			if (run.HasValue)
			{
				yield return run.Value;
			}
		}
	}

	public class HObject : IDisposable
	{
		internal readonly List<HElem> Elems;

		internal HObject(params HElem[] elems) : this((IEnumerable<HElem>)elems) { }

		internal HObject(IEnumerable<HElem> elems)
		{
			Elems = elems.ToList();
		}

		public HObject this[int index] => new HObject(Elems[index - 1]);

		public int CountObj() => Elems.Count;

		public HObject CopyObj(int index, int count) => new HObject(Elems.Skip(index - 1).Take(count < 0 ? Elems.Count : count));

		/// <summary>
		/// Does nothing in this stub, while HALCON's Dispose releases the object's native data.
		/// </summary>
		public void Dispose() { }
	}

	public static class HOperatorSet
	{
		private static readonly (int R, int C)[] Neighbours4 = { (-1, 0), (1, 0), (0, -1), (0, 1) };

		private static IEnumerable<(int R, int C)> All(HObject obj) => obj.Elems.SelectMany(e => e.Px);

		private static HObject Regions(IEnumerable<IEnumerable<(int R, int C)>> regions) => new HObject(regions.Select(px => new HElem(px)));

		private static HObject Region(IEnumerable<(int R, int C)> px) => new HObject(new HElem(px));

		private static int Round(HTuple value) => (int)Math.Round(value.D);

		private static IEnumerable<(int R, int C)> Box(int r1, int c1, int r2, int c2) => from r in Enumerable.Range(r1, Math.Max(0, r2 - r1 + 1)) from c in Enumerable.Range(c1, Math.Max(0, c2 - c1 + 1)) select (r, c);

		private static IEnumerable<(int R, int C)> Disc(double radius) => Box(-(int)radius, -(int)radius, (int)radius, (int)radius).Where(d => d.R * d.R + d.C * d.C <= radius * radius);

		private static IEnumerable<(int R, int C)> Dilate(IEnumerable<(int R, int C)> px, double radius)
		{
			var disc = Disc(radius).ToList();
			return from p in px from d in disc select (p.R + d.R, p.C + d.C);
		}

		private static IEnumerable<(int R, int C)> Erode(HashSet<(int R, int C)> px, double radius)
		{
			var disc = Disc(radius).ToList();
			return px.Where(p => disc.All(d => px.Contains((p.R + d.R, p.C + d.C))));
		}

		public static void GenEmptyObj(out HObject emptyObject) => emptyObject = new HObject();

		public static void GenEmptyRegion(out HObject emptyRegion) => emptyRegion = Region(new (int, int)[0]);

		public static void GenRectangle1(out HObject rectangle, HTuple row1, HTuple column1, HTuple row2, HTuple column2) => rectangle = Region(Box(Round(row1), Round(column1), Round(row2), Round(column2)));

		/// <summary>
		/// Merges every region of both inputs into a single region. HALCON's union2 instead returns
		/// one region per region of the first input, each united with all of the second.
		/// </summary>
		public static void Union2(HObject region1, HObject region2, out HObject regionUnion) => regionUnion = Region(All(region1).Concat(All(region2)));

		public static void Union1(HObject region, out HObject regionUnion) => regionUnion = Region(All(region));

		public static void Intersection(HObject region1, HObject region2, out HObject regionIntersection)
		{
			HashSet<(int R, int C)> other = new HashSet<(int R, int C)>(All(region2));
			regionIntersection = Regions(region1.Elems.Select(e => e.Px.Where(other.Contains)));
		}

		public static void Difference(HObject region, HObject sub, out HObject regionDifference)
		{
			HashSet<(int R, int C)> other = new HashSet<(int R, int C)>(All(sub));
			regionDifference = Regions(region.Elems.Select(e => e.Px.Where(p => !other.Contains(p))));
		}

		public static void ConcatObj(HObject objects1, HObject objects2, out HObject objectsConcat) => objectsConcat = new HObject(objects1.Elems.Concat(objects2.Elems));

		public static void ReduceDomain(HObject image, HObject region, out HObject imageReduced)
		{
			HashSet<(int R, int C)> domain = new HashSet<(int R, int C)>(All(region));
			imageReduced = new HObject(image.Elems.Select(e => new HElem(e.Px.Where(domain.Contains), e.Gray)));
		}

		public static void CropDomain(HObject image, out HObject imagePart)
		{
			imagePart = new HObject(image.Elems.Select(e =>
			{
				int r0 = e.Px.Min(p => p.R), c0 = e.Px.Min(p => p.C), height = e.Px.Max(p => p.R) - r0 + 1, width = e.Px.Max(p => p.C) - c0 + 1;
				double[,] gray = new double[height, width];
				foreach (var p in Box(0, 0, height - 1, width - 1))
				{
					gray[p.R, p.C] = e.Gray[p.R + r0, p.C + c0];
				}
				return new HElem(Box(0, 0, height - 1, width - 1), gray);
			}));
		}

		public static void MeanImage(HObject image, out HObject imageMean, HTuple maskWidth, HTuple maskHeight)
		{
			int halfWidth = (int)maskWidth.D / 2, halfHeight = (int)maskHeight.D / 2;
			imageMean = new HObject(image.Elems.Select(e =>
			{
				int height = e.Gray.GetLength(0), width = e.Gray.GetLength(1);
				double[,] mean = new double[height, width];
				foreach (var p in Box(0, 0, height - 1, width - 1))
				{
					var window = Box(Math.Max(0, p.R - halfHeight), Math.Max(0, p.C - halfWidth), Math.Min(height - 1, p.R + halfHeight), Math.Min(width - 1, p.C + halfWidth));
					mean[p.R, p.C] = window.Average(q => e.Gray[q.R, q.C]);
				}
				return new HElem(e.Px, mean);
			}));
		}

		public static void Threshold(HObject image, out HObject region, HTuple minGray, HTuple maxGray)
		{
			double min = minGray, max = maxGray;
			region = Regions(image.Elems.Select(e => e.Px.Where(p => min <= e.Gray[p.R, p.C] && e.Gray[p.R, p.C] <= max)));
		}

		/// <summary>
		/// Only "dark" works here. HALCON's dyn_threshold also accepts "light", "equal" and
		/// "not_equal", which this stub rejects with an exception.
		/// </summary>
		public static void DynThreshold(HObject origImage, HObject thresholdImage, out HObject regionDynThresh, HTuple offset, string lightDark)
		{
			if (lightDark != "dark")
			{
				throw new HalconException("DynThreshold: unknown mode " + lightDark);
			}
			double off = offset;
			regionDynThresh = Regions(origImage.Elems.Zip(thresholdImage.Elems, (e, t) => e.Px.Where(p => t.Px.Contains(p) && e.Gray[p.R, p.C] <= t.Gray[p.R, p.C] - off)));
		}

		public static void FillUp(HObject region, out HObject regionFillUp)
		{
			regionFillUp = Regions(region.Elems.Select(e =>
			{
				if (e.Px.Count == 0)
				{
					return e.Px;
				}
				int r0 = e.Px.Min(p => p.R) - 1, c0 = e.Px.Min(p => p.C) - 1, r1 = e.Px.Max(p => p.R) + 1, c1 = e.Px.Max(p => p.C) + 1;
				HashSet<(int R, int C)> outside = new HashSet<(int R, int C)> { (r0, c0) };
				Stack<(int R, int C)> todo = new Stack<(int R, int C)>(outside);
				while (todo.Count > 0)
				{
					var p = todo.Pop();
					foreach (var d in Neighbours4)
					{
						var q = (R: p.R + d.R, C: p.C + d.C);
						if (q.R >= r0 && q.R <= r1 && q.C >= c0 && q.C <= c1 && !e.Px.Contains(q) && outside.Add(q))
						{
							todo.Push(q);
						}
					}
				}
				return Box(r0, c0, r1, c1).Where(p => !outside.Contains(p));
			}));
		}

		public static void MoveRegion(HObject region, out HObject regionMoved, HTuple row, HTuple column)
		{
			int dr = Round(row), dc = Round(column);
			regionMoved = Regions(region.Elems.Select(e => e.Px.Select(p => (p.R + dr, p.C + dc))));
		}

		/// <summary>
		/// Only "inner" works here. HALCON's boundary also accepts "inner_filled" and "outer",
		/// which this stub rejects.
		/// </summary>
		public static void Boundary(HObject region, out HObject regionBorder, string boundaryType)
		{
			if (boundaryType != "inner")
			{
				throw new HalconException("Boundary: unknown type " + boundaryType);
			}
			regionBorder = Regions(region.Elems.Select(e => e.Px.Where(p => Neighbours4.Any(d => !e.Px.Contains((p.R + d.R, p.C + d.C))))));
		}

		public static void Connection(HObject region, out HObject connectedRegions)
		{
			List<List<(int R, int C)>> components = new List<List<(int R, int C)>>();
			foreach (HElem e in region.Elems)
			{
				HashSet<(int R, int C)> seen = new HashSet<(int R, int C)>();
				foreach (var start in e.Sorted.Where(seen.Add))
				{
					List<(int R, int C)> component = new List<(int R, int C)> { start };
					for (int i = 0; i < component.Count; i++)
					{
						component.AddRange(Box(component[i].R - 1, component[i].C - 1, component[i].R + 1, component[i].C + 1).Where(q => e.Px.Contains(q) && seen.Add(q)));
					}
					components.Add(component);
				}
			}
			connectedRegions = Regions(components);
		}

		public static void AreaCenter(HObject regions, out HTuple area, out HTuple row, out HTuple column)
		{
			area = new HTuple(regions.Elems.Select(e => (double)e.Px.Count));
			row = new HTuple(regions.Elems.Select(e => e.Px.Count == 0 ? 0.0 : e.Px.Average(p => p.R)));
			column = new HTuple(regions.Elems.Select(e => e.Px.Count == 0 ? 0.0 : e.Px.Average(p => p.C)));
		}

		public static void OpeningCircle(HObject region, out HObject regionOpening, HTuple radius) => regionOpening = Regions(region.Elems.Select(e => Dilate(Erode(e.Px, radius), radius)));

		public static void DilationCircle(HObject region, out HObject regionDilation, HTuple radius) => regionDilation = Regions(region.Elems.Select(e => Dilate(e.Px, radius)));

		private static double Feature(HElem e, string feature)
		{
			switch (feature)
			{
				case "area":
					return e.Px.Count;
				case "circularity":
					if (e.Px.Count == 0)
					{
						return 0.0;
					}
					double r = e.Px.Average(p => p.R), c = e.Px.Average(p => p.C);
					double d2 = e.Px.Max(p => (p.R - r) * (p.R - r) + (p.C - c) * (p.C - c));
					return d2 == 0.0 ? 1.0 : Math.Min(1.0, e.Px.Count / (Math.PI * d2));
				default:
					throw new HalconException("SelectShape: unknown feature " + feature);
			}
		}

		/// <summary>
		/// Supports only the "and" operation and the "area" and "circularity" features. HALCON's
		/// select_shape also offers "or" and many more features.
		/// </summary>
		public static void SelectShape(HObject regions, out HObject selectedRegions, string[] features, string operation, double[] min, double[] max)
		{
			if (operation != "and")
			{
				throw new HalconException("SelectShape: unknown operation " + operation);
			}
			selectedRegions = new HObject(regions.Elems.Where(e => features.Select((f, i) => (value: Feature(e, f), i)).All(v => min[v.i] <= v.value && v.value <= max[v.i])));
		}

		/// <summary>
		/// Only "max_area" works and percent is ignored. HALCON also offers "rectangle1" and
		/// "rectangle2", which use percent.
		/// </summary>
		public static void SelectShapeStd(HObject regions, out HObject selectedRegions, string shape, HTuple percent)
		{
			if (shape != "max_area")
			{
				throw new HalconException("SelectShapeStd: unknown shape " + shape);
			}
			selectedRegions = new HObject(regions.Elems.OrderByDescending(e => e.Px.Count).Take(1));
		}

		public static void GetRegionPoints(HObject region, out HTuple rows, out HTuple columns)
		{
			var points = new HElem(All(region)).Sorted.ToList();
			rows = new HTuple(points.Select(p => (double)p.R));
			columns = new HTuple(points.Select(p => (double)p.C));
		}
	}
}
