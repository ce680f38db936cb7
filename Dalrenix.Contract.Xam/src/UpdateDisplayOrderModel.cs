/*
 * Says where MoveItem goes: at Position relative to RelativeToItem, for any item type T.
 */
namespace Dalrenix.Contract.Xam
{
	public class UpdateDisplayOrderModel<T>
	{
		public T MoveItem { get; set; }
		public DropPosition Position { get; set; }
		public T RelativeToItem { get; set; }
	}
}
