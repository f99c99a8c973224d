/*
 * Interface languages numbered from Ru = 0 to It = 7.
 */
namespace RfidStation.Utils.Enums
{
    public enum Languages
    {
        Ru = 0,
        En,
        Ch,
        De,
        Fr,
        Es,
        Ca,
        It,
    };
}
