// Stand-in for the API of the host program, SMath Studio, which no registry serves: only the
// types and members that the plug-in and the math library call, written from those callers.
using System;

namespace SMath.Manager
{
	public enum TermType { Function }

	public enum FunctionSections { None }

	public enum ArgumentSections { Matrix }

	/// <summary>A worksheet term: a name, its kind and its number of arguments.</summary>
	public class Term
	{
		public Term(string text, TermType type, int argsCount)
		{
			Text = text;
			Type = type;
			ArgsCount = argsCount;
		}

		public string Text { get; private set; }

		public TermType Type { get; private set; }

		public int ArgsCount { get; private set; }

		public override bool Equals(object obj)
		{
			Term term = obj as Term;
			return term != null && term.Text == Text && term.Type == Type && term.ArgsCount == ArgsCount;
		}

		public override int GetHashCode()
		{
			return (Text ?? string.Empty).GetHashCode() ^ ArgsCount;
		}
	}

	public class ArgumentInfo
	{
		public ArgumentInfo(ArgumentSections section)
		{
		}
	}

	/// <summary>A function that a plug-in offers, with one argument per ArgumentInfo.</summary>
	public class TermInfo : Term
	{
		public TermInfo(string text, TermType type, string description, FunctionSections section, bool visible, ArgumentInfo[] arguments)
			: base(text, type, arguments.Length)
		{
			Description = description;
		}

		public string Description { get; private set; }
	}

	public class AssemblyInfo
	{
		public AssemblyInfo(string title, Version version, Guid guid)
		{
		}
	}

	public interface IPlugin : IDisposable
	{
		AssemblyInfo[] Dependences { get; }

		void Initialize();
	}

	public interface IPluginHandleEvaluation
	{
		TermInfo[] TermsHandled { get; }
	}

	public interface IPluginLowLevelEvaluation
	{
		bool ExpressionEvaluation(Term root, Term[][] args, ref SMath.Math.Store context, ref Term[] result);
	}

	public interface IPluginMathNumericEvaluation
	{
		bool NumericEvaluation(Term value, SMath.Math.Numeric.TNumber[] args, ref SMath.Math.Numeric.TNumber result);
	}
}

namespace SMath.Math
{
	/// <summary>The worksheet's state that an evaluation may read; the plug-in only hands it on.</summary>
	public class Store
	{
	}
}

namespace SMath.Math.Numeric
{
	/// <summary>A value: obj holds a double or a TMatrix.</summary>
	public class TNumber
	{
		public object obj;

		public TNumber(double value)
		{
			obj = value;
		}

		private TNumber(TMatrix matrix)
		{
			obj = matrix;
		}

		public static implicit operator TNumber(TMatrix matrix)
		{
			return new TNumber(matrix);
		}
	}

	public class TMatrix
	{
		public TNumber[,] unit;

		public TMatrix(TNumber[,] unit)
		{
			this.unit = unit;
		}
	}
}
