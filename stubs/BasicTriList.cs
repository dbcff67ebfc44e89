/*
 * Stand-in for a Crestron touch panel (Crestron.SimplSharpPro), which is a device and can't be had
 * here. The SDK lists only hold it.
 */
namespace Crestron.SimplSharpPro
{
    public class BasicTriList
    {
    }
}
