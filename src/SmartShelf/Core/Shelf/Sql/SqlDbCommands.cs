namespace SmartShelf.Core.Shelf.Sql
{
    /// <summary>
    /// BookOut follows BookIn implicitly, so its value is 1.
    /// </summary>
    public enum SqlDbCommands
    {
        BookIn = 0,
        BookOut
    }
}
