/*
 * What the program that loads a device hands in: the touch panel its lists are drawn on.
 */
namespace SOLNOTEC.SDK
{
    using Crestron.SimplSharpPro;

    public interface ICPLLCOwner
    {
        BasicTriList panel { get; }
    }
}
