/*
 * Drives the plug-in through the host's calls. xUnit builds a new instance per test, so every test
 * runs against a freshly initialized Plugin and disposes it afterwards. Function and Matrix build
 * terms and matrix arguments, and Evaluate wraps NumericEvaluation for a single argument. The
 * tests cover registration, singular values, expression pass-through, rejected calls and removal
 * of the log.
 */
using System;
using System.IO;
using MatlabCppMathLibrary;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

// Drives the plug-in as the host does. One class, since all tests share log.txt beside the plug-in.
public class PluginTests : IDisposable
{
	readonly Plugin plugin = new Plugin();

	public PluginTests()
	{
		plugin.Initialize();
	}

	public void Dispose()
	{
		plugin.Dispose();
	}

	static Term Function(string name, int argsCount)
	{
		return new Term(name, TermType.Function, argsCount);
	}

	static TNumber Matrix(double[,] entries)
	{
		TNumber[,] unit = new TNumber[entries.GetLength(0), entries.GetLength(1)];
		for (int i = 0; i < entries.GetLength(0); i++)
			for (int j = 0; j < entries.GetLength(1); j++)
				unit[i, j] = new TNumber(entries[i, j]);
		// Returned through TNumber's implicit conversion from TMatrix, so obj holds the TMatrix.
		return new TMatrix(unit);
	}

	bool Evaluate(Term term, TNumber argument, out TNumber result)
	{
		// Starts null, so a false return leaves result null.
		result = null;
		return plugin.NumericEvaluation(term, new[] { argument }, ref result);
	}

	[Fact]
	public void InitializeUnpacksTheLibraryAndRegistersItsFunctions()
	{
		TermInfo info = Assert.Single(plugin.TermsHandled);
		Assert.Equal(Function("mwsvd", 1), info);
		Assert.Equal("singular value decomposition.", info.Description);
		Assert.True(File.Exists(Path.Combine(Plugin.AssemblyDirectory, "bin/win32/cppmathlib32.dll")));
		Assert.True(File.Exists(Path.Combine(Plugin.AssemblyDirectory, "MathNet.Numerics.dll")));
		Assert.Contains("[Plugin.Initialize()] Successfully. 1 functions loaded.", File.ReadAllText(Plugin.LogFile));
	}

	[Fact]
	public void NumericEvaluationGivesTheSingularValues()
	{
		TNumber result;
		Assert.True(Evaluate(Function("mwsvd", 1), Matrix(new double[,] { { 1, 2 }, { 3, 4 }, { 5, 6 } }), out result));
		TNumber[,] unit = ((TMatrix)result.obj).unit;
		// A 3x2 input gives a 2x1 column, one singular value per column of the input, largest
		// first.
		Assert.Equal(new[] { 2, 1 }, new[] { unit.GetLength(0), unit.GetLength(1) });
		// The precision argument compares both values rounded to 4 decimals: 9.5255 and 0.5143.
		Assert.Equal(9.5255, (double)unit[0, 0].obj, 4);
		Assert.Equal(0.5143, (double)unit[1, 0].obj, 4);

		// A 1x1 result comes back as its only entry.
		Assert.True(Evaluate(Function("mwsvd", 1), Matrix(new double[,] { { -2 } }), out result));
		// The only singular value of [-2] is its magnitude, 2.
		Assert.Equal(2.0, (double)result.obj, 12);
	}

	[Fact]
	public void ExpressionEvaluationSucceedsAndKeepsTheResult()
	{
		Store context = new Store();
		Term[] passed = { Function("x", 0) };
		Term[] result = passed;
		Assert.True(plugin.ExpressionEvaluation(Function("mwsvd", 1), new Term[0][], ref context, ref result));
		// Assert.Same checks the very array reference that went in came back.
		Assert.Same(passed, result);
	}

	[Fact]
	public void MistakesAreNotEvaluated()
	{
		TNumber argument = Matrix(new double[,] { { 1 } });
		TNumber result;
		Assert.False(Evaluate(Function("svd", 1), argument, out result));
		Assert.False(Evaluate(Function("mwsvd", 2), argument, out result));

		// A plain number instead of a matrix is refused and logged as an error.
		Assert.False(Evaluate(Function("mwsvd", 1), new TNumber(3), out result));
		Assert.Contains("[ERROR] [Plugin.NumericEvaluation()] mwsvd(1)", File.ReadAllText(Plugin.LogFile));
	}

	[Fact]
	public void DisposeRemovesTheLog()
	{
		Assert.True(File.Exists(Plugin.LogFile));
		// The class's Dispose calls Dispose again after this test.
		plugin.Dispose();
		Assert.False(File.Exists(Plugin.LogFile));
	}
}
