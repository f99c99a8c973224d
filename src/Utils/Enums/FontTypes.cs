/*
 * Font size choices numbered 0 to 2, Small to Big.
 */
namespace RfidStation.Utils.Enums
{
    public enum FontTypes
    {
        Small = 0,
        Normal,
        Big
    }
}
