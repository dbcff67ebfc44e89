/*
 * Stand-in for the code's hidden string table. It decodes nothing: each id gives a neutral token
 * built from the id, e.g. "#-1434662118".
 */
namespace SOLNOTEC.SDK
{
    public static class Strings
    {
        public static string decode(int id)
        {
            return "#" + id;
        }
    }
}
