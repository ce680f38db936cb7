/*
 * Validity of an entity view model, with a message that explains why it is invalid.
 */
namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
    internal interface IEntityViewModel
    {
        bool IsValid { get; }

        string InvalidMessage { get; }
    }
}
