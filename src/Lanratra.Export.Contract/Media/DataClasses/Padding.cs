/*
 * Margins on the four sides of a video sample; VideoDefinition may hold null instead.
 */
namespace Lanratra.Media.Contract.DataClasses
{
    public class Padding
    {
        public int Left { get; set; }

        public int Right { get; set; }

        public int Top { get; set; }

        public int Bottom { get; set; }
    }
}
