// Does the host program's part and no more: loads the plug-in, lists its functions, evaluates
// mwsvd of the matrix that the arguments give (one argument per row, entries separated by
// commas: "3,0 0,4" is [3 0; 0 4]) as the host does, prints the result and unloads the plug-in.
using System;
using System.Globalization;
using MatlabCppMathLibrary;
using SMath.Manager;
using SMath.Math.Numeric;

static class Program
{
	static void Main(string[] args)
	{
		Plugin plugin = new Plugin();
		plugin.Initialize();
		foreach (TermInfo info in plugin.TermsHandled)
		{
			Console.WriteLine("{0}({1}) - {2}", info.Text, info.ArgsCount, info.Description);
		}

		TNumber[,] unit = new TNumber[args.Length, args.Length == 0 ? 0 : args[0].Split(',').Length];
		for (int i = 0; i < args.Length; i++)
		{
			string[] entries = args[i].Split(',');
			for (int j = 0; j < entries.Length; j++)
			{
				unit[i, j] = new TNumber(double.Parse(entries[j], CultureInfo.InvariantCulture));
			}
		}

		TNumber result = null;
		if (plugin.NumericEvaluation(new Term("mwsvd", TermType.Function, 1), new TNumber[] { new TMatrix(unit) }, ref result))
		{
			TMatrix matrix = result.obj as TMatrix;
			foreach (TNumber entry in matrix == null ? new TNumber[,] { { result } } : matrix.unit)
			{
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:0.####}", entry.obj));
			}
		}
		else
		{
			Console.WriteLine("mwsvd was not evaluated.");
		}
		plugin.Dispose();
	}
}
