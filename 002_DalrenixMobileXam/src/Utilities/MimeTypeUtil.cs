// MIME type helpers for the app; the contract's Utilities holds the rule itself.
namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class MimeTypeUtil
    {
        public static bool IsImage(this string mimeType)
        {
            return Contract.Xam.Utilities.IsImage(mimeType);
        }
    }
}
