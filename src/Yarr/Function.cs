namespace Yarr
{
    // A function made by defun: a call binds its parameters in a new environment over the one it was defined in.
    public class Function
    {
        private Symbol name;
        private Cons parameters;
        private Cons body;
        private Environment environment;

        public Function(Symbol name, Cons parameters, Cons body, Environment environment)
        {
            this.name = name;
            this.parameters = parameters;
            this.body = body;
            this.environment = environment;
        }

        public object Apply(object[] args)
        {
            Environment local = new Environment(environment);
            int i = 0;
            for (Cons parameter = parameters; parameter != null; parameter = parameter.Cdr as Cons)
            {
                // Arguments bind by position. An extra argument is ignored, and a missing one
                // throws IndexOutOfRangeException.
                local[(Symbol)parameter.Car] = args[i++];
            }
            // The defining environment is the parent, so the body sees bindings from where defun
            // ran.
            return Runtime.EvalBody(body, local);
        }

        public override string ToString()
        {
            return "#<function " + name.Name + ">";
        }
    }
}
