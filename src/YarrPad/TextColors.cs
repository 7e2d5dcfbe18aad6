/*
 * Maps each kind of console text to the colour it is drawn in. The default branch gives red to
 * Error and to any value outside the four named kinds.
 */
using System.Windows.Media;

namespace Yarr.YarrPad
{
    public enum TextType
    {
        Prompt,
        Output,
        Result,
        Error
    }

    static class TextColors
    {
        public static Color GetColor(TextType type)
        {
            switch (type)
            {
                case TextType.Prompt:
                    return Colors.Gray;
                case TextType.Output:
                    return Colors.DarkGreen;
                case TextType.Result:
                    return Colors.Blue;
                default:
                    return Colors.Red;
            }
        }
    }
}
