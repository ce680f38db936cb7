/*
 * Three positions relative to a target, with implicit values 0, 1 and 2.
 */
namespace Dalrenix.Contract.Xam
{
    public enum DropPosition
    {
        Before,
        After,
        Over
    }
}
