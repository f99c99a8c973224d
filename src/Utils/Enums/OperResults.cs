/*
 * Operation outcome; Error is 0, so default(OperResults) is Error.
 */
namespace RfidStation.Utils.Enums
{
    public enum OperResults
    {
        Ok = 1,
        Error = 0,
        None = -1
    }
}
