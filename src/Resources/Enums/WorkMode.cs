/*
 * Station operating mode; default(WorkMode) is Contactless, value 0.
 */
namespace RfidStation.Resources.Enums
{
    public enum WorkMode
    {
        Contactless=0,
        Full=1
    };
}
