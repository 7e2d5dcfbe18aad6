/*
 * Provides a test class with static and instance state, several constructors, a ref getter, a
 * generic method and a delegate bound to its own Callback, plus a two-parameter generic holder
 * that joins its values as text.
 */
namespace OverLoad {
	public delegate string MyDelegate (int c, string s);

	public class TestClass {
		public static int x=10;
		public int y;

		public static int GetX() {
			return x;
		}

		public TestClass() {
			y=42;
		}

		public TestClass(int y) {
			this.y=y;
		}

		/// <summary>
		/// A null argument falls back to the default 42, and otherwise the other instance's y is
		/// copied.
		/// </summary>
		public TestClass (TestClass cl) {
			if (cl==null)
				y=42;
			else
				y=cl.y;
		}

		public int theY {
			get {
				return y;
			}
			set {
				y=value;
			}
		}

		public int GetY() {
			return y;
		}

		public void SetY(int newy) {
			y=newy;
		}

		public void GetRefY(ref int param) {
			param=y;
		}

		public TType Identity<TType>(TType n) {
			return n;
		}

		public string Callback (int c, string s) {
			y=c;
			return s;
		}

		/// <summary>
		/// The delegate is bound to this instance, so invoking it sets this object's y.
		/// </summary>
		public MyDelegate GetCallback() {
			return new MyDelegate (Callback);
		}

		public string GetResult() {
			return y.ToString();
		}
	}

	public class GenericTestClass <T, U> {
		private T t;
		private U u;

		public T theT {
			get {
				return t;
			}
			set {
				t=value;
			}
		}

		public U theU {
			get {
				return u;
			}
			set {
				u=value;
			}
		}

		public GenericTestClass (T t, U u) {
			this.t=t;
			this.u=u;
		}

		/// <summary>
		/// For example, 1 and "a" give "1a".
		/// </summary>
		public string GetResult() {
			return t.ToString()+u.ToString();
		}
	}
}
