/*
 * Priorities start at 1, so a smaller value means a higher priority and 0 matches no member.
 */
namespace Dalrenix.Contract.Xam
{
    public enum TaskPriority
    {
        High = 1,
        Medium = 2,
        Low = 3
    }
}
