/*
 * Three send states with implicit values 0, 1 and 2 in declared order.
 */
namespace Dalrenix.Contract.Xam
{
    public enum SendStatus
    {
        Unsent,
        Sending,
        Sent
    }
}
