/*
 * Generic source that returns a value of type T on each Get call.
 */
namespace Dalrenix.Mobile.Xam.Utilities
{
    public interface IProvider<T>
    {
        T Get();
    }
}
