/*
 * Holds the result object, the captured output text and the error text of one command; all three
 * properties are plain get/set wrappers over private fields, with no checks or defaults.
 */
namespace Yarr.YarrPad
{
    sealed class CommandResponse
    {
        private object result;
        private string output;
        private string error;

        public object Result
        {
            get { return result; }
            set { result = value; }
        }

        public string Output
        {
            get { return output; }
            set { output = value; }
        }

        public string Error
        {
            get { return error; }
            set { error = value; }
        }
    }
}
