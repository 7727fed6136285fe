/*
 * Declares what a function implementation provides: a describing Term, term info for a given
 * language string, and two evaluation entry points, one over Term arrays and one over TNumber
 * values.
 */
using System;
using System.Runtime.InteropServices;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace CppMathLibrary {
    internal interface IFunction {
        Term Info { get; }
        TermInfo GetTermInfo(string lang);
        /// <summary>
        /// The MarshalAs attribute makes the Boolean result cross to unmanaged code as a single
        /// byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        Boolean ExpressionEvaluation(Term expression, Term[][] elements, ref Store store, ref Term[] result);
        [return: MarshalAs(UnmanagedType.U1)]
        Boolean NumericEvaluation(Term expression, TNumber[] elements, ref TNumber result);
    }
}
