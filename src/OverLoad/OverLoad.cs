/*
 * Wraps one int in Over and overloads conversions, arithmetic, comparison and bitwise operators.
 * Each operator prints its name to the console before working on the wrapped values. Every
 * operator that returns Over builds a new instance and leaves its operands unchanged, so ++ and --
 * yield a fresh object that C# assigns back to the variable.
 */
using System;

namespace OverLoad {
	public class Over {
		private int val;

		public Over() { val=0; }
		public Over (int n) { val=n; }
		public override string ToString() {
			return val.ToString();
		}
		
		/// <summary>
		/// Explicit conversion needs a cast such as (Over)5, and the int is stored as it is.
		/// </summary>
		public static explicit operator Over (int n) {
			Console.WriteLine ("explicit");
			return new Over (n);
		}

		/// <summary>
		/// A string can be assigned straight to Over, and int.Parse throws FormatException for text
		/// like "abc".
		/// </summary>
		public static implicit operator Over (string s) {
			Console.WriteLine ("implicit");
			return new Over (int.Parse(s));
		}

		public static Over operator+ (Over a, Over b) {
			Console.WriteLine ("addition");
			return new Over (a.val+b.val);
		}

		public static Over operator- (Over a, Over b) {
			Console.WriteLine ("subtraction");
			return new Over (a.val - b.val);
		}

		public static Over operator * (Over a, Over b) {
			Console.WriteLine ("multiply");
			return new Over (a.val*b.val);
		}

		public static Over operator / (Over a, Over b) {
			Console.WriteLine ("division");
			// Integer division truncates toward zero, so 7/2 gives 3, and a zero divisor throws
			// DivideByZeroException.
			return new Over (a.val/b.val);
		}

		public static Over operator ++ (Over a) {
			Console.WriteLine ("increment");
			return new Over (a.val+1);
		}

		public static Over operator -- (Over a) {
			Console.WriteLine ("decrement");
			return new Over (a.val-1);
		}
		
		/// <summary>
		/// C# requires &lt; and &gt; to be declared together, and likewise &lt;= and &gt;=.
		/// </summary>
		public static bool operator < (Over a, Over b) {
			Console.WriteLine ("less-than");
			return a.val < b.val;
		}

		public static bool operator <= (Over a, Over b) {
			Console.WriteLine ("less-than-or-equal");
			return a.val <= b.val;
		}

		public static bool operator >= (Over a, Over b) {
			Console.WriteLine ("greater-than-or-equal");
			return a.val >= b.val;
		}

		public static bool operator > (Over a, Over b) {
			Console.WriteLine ("greater-than");
			return a.val > b.val;
		}

		public static Over operator | (Over a, Over b) {
			Console.WriteLine ("bitwise-or");
			return new Over (a.val|b.val);
		}

		public static Over operator & (Over a, Over b) {
			Console.WriteLine ("bitwise-and");
			return new Over (a.val&b.val);
		}
		
		public static Over operator ^ (Over a, Over b) {
			Console.WriteLine ("exclusive-or");
			return new Over (a.val^b.val);
		}

		/// <summary>
		/// Flipping every bit turns 0 into -1 and 5 into -6.
		/// </summary>
		public static Over operator ~ (Over a) {
			Console.WriteLine ("Ones-complement");
			return new Over (~a.val);
		}
	}
}
