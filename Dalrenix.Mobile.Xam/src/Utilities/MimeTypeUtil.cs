// MIME type helpers for the app; the contract's Utilities holds the rule itself.
namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class MimeTypeUtil
    {
        /// <summary>
        /// A value with no file, such as an attachment field left empty, has no type and is no image.
        /// </summary>
        public static bool IsImage(this string mimeType)
        {
            return mimeType != null && Contract.Xam.Utilities.IsImage(mimeType);
        }
    }
}
