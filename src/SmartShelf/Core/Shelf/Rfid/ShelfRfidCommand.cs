using RfidStation.Utils.Rfid;

namespace SmartShelf.Core.Shelf.Rfid
{
	/// <summary>
	/// Pairs a command code with the shelf tag it applies to.
	/// </summary>
	public class ShelfRfidCommand
	{
		public RfidCommands Cmd;
		public ShelfTagStore.ShelfTagInfo Tag;
	}
}
