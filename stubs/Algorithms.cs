// Stand-in for the host SDK's algorithm contracts: tuning parameters and steps, the algorithm base and the slicer data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cytatec.Algorithms.Imaging;
using Cytatec.Common.Windows.Forms.Rendering;
using Cytatec.GraphicsProcessing;

namespace Cytatec.Algorithms
{
	public interface ITuningParameters
	{
		TuningParameter[] Parameters { get; }
	}

	public abstract class TuningParameter
	{
		protected TuningParameter(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public bool Visible { get; set; } = true;
		public Validation ValidationResult { get; set; }
		public event EventHandler ValueChanged;

		protected void OnValueChanged()
		{
			ValueChanged?.Invoke(this, EventArgs.Empty);
		}

		public class Validation
		{
			public enum HighlightMode { Nothing, Error }

			public Validation(HighlightMode mode, string message)
			{
				Mode = mode;
				Message = message;
			}

			public HighlightMode Mode { get; }
			public string Message { get; }
		}
	}

	public abstract class TuningParameter<T> : TuningParameter
	{
		private T value;

		protected TuningParameter(string name, T value) : base(name)
		{
			this.value = value;
		}

		public T Value
		{
			get { return value; }
			set
			{
				T accepted = Accept(value);
				if (!EqualityComparer<T>.Default.Equals(this.value, accepted))
				{
					this.value = accepted;
					OnValueChanged();
				}
			}
		}

		protected virtual T Accept(T candidate) => candidate;
	}

	public abstract class TuningRangeParameter<T> : TuningParameter<T> where T : IComparable<T>
	{
		private readonly T maxValue;

		protected TuningRangeParameter(string name, T value, T min, T max) : base(name, value)
		{
			MinValue = min;
			maxValue = max;
		}

		public T MinValue { get; }

		protected override T Accept(T candidate) => candidate.CompareTo(MinValue) < 0 ? MinValue : candidate.CompareTo(maxValue) > 0 ? maxValue : candidate;
	}

	public class TuningDoubleParameter : TuningRangeParameter<double>
	{
		public TuningDoubleParameter(string name, double value, double min, double max, double step) : base(name, value, min, max) { }
	}

	public class TuningIntParameter : TuningRangeParameter<int>
	{
		public TuningIntParameter(string name, int value, int min, int max, int step) : base(name, value, min, max) { }
		public TuningIntParameter(string name, string displayName, int value, int min, int max, int step) : base(name, value, min, max) { }
	}

	public class TuningBoolParameter : TuningParameter<bool>
	{
		public TuningBoolParameter(string name, bool value) : base(name, value) { }
		public TuningBoolParameter(string name, string displayName, bool value) : base(name, value) { }
	}

	public class TuningStringParameter : TuningParameter<string>
	{
		private readonly string[] choices;

		public TuningStringParameter(string name, string displayName, string value, string[] choices) : base(name, value)
		{
			this.choices = choices;
		}

		protected override string Accept(string candidate) => choices.Contains(candidate) ? candidate : throw new ArgumentException($"{candidate} is not a choice of {Name}");
	}

	public delegate IRenderingItem[] TuningOverlaysGenerator();

	public class TuningStep
	{
		private readonly TuningOverlaysGenerator overlays;

		public TuningStep(ITuningStepOwner owner, string name, TuningParameter[] parameters, TuningOverlaysGenerator overlays)
		{
			Name = name;
			Parameters = parameters;
			this.overlays = overlays;
		}

		public string Name { get; }
		public TuningParameter[] Parameters { get; }

		public IRenderingItem[] GetOverlays() => overlays();
	}

	public class MultiFrameTuningStep : TuningStep
	{
		private readonly Func<Frame, IRenderingItem[]> frameOverlays;

		public MultiFrameTuningStep(ITuningStepOwner owner, string name, TuningParameter[] parameters, Func<Frame, IRenderingItem[]> frameOverlays) : base(owner, name, parameters, null)
		{
			this.frameOverlays = frameOverlays;
		}

		public IRenderingItem[] GetOverlays(Frame frame) => frameOverlays(frame);
	}

	public interface IAlgorithm
	{
		void Execute();
	}

	public interface IAlgorithm<T> : IAlgorithm
	{
		T ExchangeData { get; set; }
	}

	public interface ISlicerAlgorithm : IAlgorithm<ISlicerData> { }

	public interface ISlicerAlgorithmEx : ISlicerAlgorithm { }

	public interface ITuningStepOwner
	{
		IList<TuningStep> TuningSteps { get; }
		IRenderingItem[] GetSummaryTuningOverlays();
	}

	public abstract class AlgorithmBase<TData, TParams> : IDisposable where TParams : ITuningParameters, new()
	{
		private TData exchangeData;
		private IList<TuningStep> tuningSteps;

		public TParams TuningParameters { get; } = new TParams();

		public TData ExchangeData
		{
			get { return exchangeData; }
			set
			{
				exchangeData = value;
				OnExchangeDataChanged();
			}
		}

		public IList<TuningStep> TuningSteps => tuningSteps ?? (tuningSteps = GetTuningSteps());

		protected static IRenderingItem[] EmptyOverlays { get; } = new IRenderingItem[0];

		public void Execute() => ExecuteCore();

		public void Dispose() => CleanUp();

		protected abstract IList<TuningStep> GetTuningSteps();
		protected abstract void ExecuteCore();
		protected abstract void CleanUp();
		protected abstract void OnExchangeDataChanged();
	}

	public enum DevelopmentStage { Approved }

	[AttributeUsage(AttributeTargets.Class)]
	public class AlgorithmDescriptionAttribute : Attribute
	{
		public AlgorithmDescriptionAttribute(string id, string name, Type dataType, bool isCustomized, int major, int minor, int build, int revision, DevelopmentStage stage)
		{
			Id = id;
			Name = name;
		}

		public string Id { get; }
		public string Name { get; }
	}

	public class Reference
	{
		public double Distance { get; set; }
	}

	public interface ISlicerData
	{
		IVolume Volume { get; }
		Reference Reference { get; }
		IEnumerable<IFrameInspectionItem> InspectionItems { get; }
		CancellationToken CancellationToken { get; }
		void OnSliceReady(Frame frame);
	}

	public class SlicerData : ISlicerData
	{
		public IVolume Volume { get; set; }
		public Reference Reference { get; set; }
		public IEnumerable<IFrameInspectionItem> InspectionItems { get; set; }
		public CancellationToken CancellationToken { get; set; }
		public Frame Slice { get; private set; }

		public void OnSliceReady(Frame frame)
		{
			frame.Infos.Items.AddRange(InspectionItems);
			Slice = frame;
		}
	}
}
