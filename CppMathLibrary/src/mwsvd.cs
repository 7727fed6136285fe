/*
 * Exposes a one-argument function named "mwsvd" that returns the singular values of a numeric
 * matrix. Numeric evaluation copies the matrix entries into a double array, runs Math.NET's SVD,
 * and wraps the singular values back into a column matrix. Symbolic evaluation leaves the term
 * untouched.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using SMath.Math.Numeric;

namespace CppMathLibrary {
    public class mwsvd : IFunction, IDisposable {
        SMath.Manager.Term info;
        public static int[] Arguments = { 1 };

        public virtual SMath.Manager.Term Info { get { return info; } }

        /// <summary>
        /// childCount becomes the argument count of the registered term.
        /// </summary>
        public mwsvd(int childCount) {
            info = new SMath.Manager.Term("mwsvd", SMath.Manager.TermType.Function, childCount);
        }

        public virtual SMath.Manager.TermInfo GetTermInfo(string lang) {
            String description = "singular value decomposition.";
            SMath.Manager.ArgumentInfo[] argDescr = { new SMath.Manager.ArgumentInfo(
SMath.Manager.ArgumentSections.Matrix) };
            return new SMath.Manager.TermInfo(info.Text, info.Type, description,
                SMath.Manager.FunctionSections.None, true, argDescr);
        }
        public virtual bool ExpressionEvaluation(SMath.Manager.Term root, SMath.Manager.Term[][] args, ref SMath.Math.Store context, ref SMath.Manager.Term[] result) {
            return true;
        }
        /// <summary>
        /// Singular values of the matrix argument, in descending order, as a column matrix.
        /// </summary>
        public virtual bool NumericEvaluation(SMath.Manager.Term value, TNumber[] args, ref TNumber result) {
            // The first argument must be a matrix whose every entry's obj holds a double, or the
            // casts below fail.
            TNumber[,] unit = ((TMatrix)args[0].obj).unit;
            double[,] a = new double[unit.GetLength(0), unit.GetLength(1)];
            for (int i = 0; i < a.GetLength(0); i++)
                for (int j = 0; j < a.GetLength(1); j++)
                    a[i, j] = (double)unit[i, j].obj;
            // Passing false skips computing the U and VT factors; S has min(rows, columns)
            // entries, so a 3x2 matrix gives two values.
            Vector<double> s = Matrix<double>.Build.DenseOfArray(a).Svd(false).S;
            // One row per singular value in a single column.
            TNumber[,] column = new TNumber[s.Count, 1];
            for (int i = 0; i < s.Count; i++)
                column[i, 0] = new TNumber(s[i]);
            result = new TMatrix(column);
            return true;
        }
        protected virtual void Dispose(bool disposing) {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
