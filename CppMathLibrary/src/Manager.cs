using System.Collections.Generic;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace CppMathLibrary {
    /// <summary>
    /// Entry point that the plug-in reaches by reflection: holds one function object for each
    /// accepted argument count and hands each evaluation to the function whose Info equals the term.
    /// </summary>
    public static class Manager {
        public static TermInfo[] TermsHandled = new TermInfo[0];
        static List<IFunction> functions = new List<IFunction>();

        public static void Initialize() {
            functions = new List<IFunction>();
            foreach (int childCount in mwsvd.Arguments)
                functions.Add(new mwsvd(childCount));
            TermsHandled = functions.ConvertAll(function => function.GetTermInfo("eng")).ToArray();
        }

        static IFunction Find(Term term) {
            return functions.Find(function => function.Info.Equals(term));
        }

        public static bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {
            IFunction function = Find(root);
            return function != null && function.ExpressionEvaluation(root, args, ref context, ref result);
        }

        public static bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result) {
            IFunction function = Find(value);
            return function != null && function.NumericEvaluation(value, args, ref result);
        }
    }
}
