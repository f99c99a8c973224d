/*
 * Light colors starting at 1, so the value 0 names no member.
 */
namespace RfidStation.Utils.Enums
{
    public enum LightColors
    {
        Blue = 1,
        Green = 2,
        Red = 3
    }
}
