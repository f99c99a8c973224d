/*
 * Book states with explicit, non-sequential values: OnShelf is 9 and None is -1.
 */
namespace RfidStation.Utils.Enums
{
    public enum BookState
    {
        Available = 0,
        CheckOut = 1,
        OnShelf  = 9,
        None = -1,
        UnknownBook = 2,
        Load = 3,
        Fond = 4,
        Reserved = 5
    }
}
