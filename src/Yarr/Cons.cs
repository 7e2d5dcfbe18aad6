/*
 * An immutable pair; chains of pairs linked through their cdrs are the reader's lists, and the
 * empty list is null. ToString prints a chain as (a b c), each element through Runtime.Print.
 */
using System.Text;

namespace Yarr
{
    public class Cons
    {
        private object car;
        private object cdr;

        public Cons(object car, object cdr)
        {
            this.car = car;
            this.cdr = cdr;
        }

        public object Car
        {
            get { return car; }
        }

        public object Cdr
        {
            get { return cdr; }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder("(");
            // The walk ends at the first cdr that is not a Cons.
            for (Cons list = this; list != null; list = list.cdr as Cons)
            {
                if (list != this)
                {
                    builder.Append(' ');
                }
                builder.Append(Runtime.Print(list.car));
            }
            return builder.Append(')').ToString();
        }
    }
}
