/*
 * Checks for values a user enters. Each method takes raw input, returns whether it passes, and
 * gives back a message through its out parameter. Typed fields arrive as strings, while barcodes
 * and attachments use their own inputs; an attachment is checked by file name and a flag that says
 * whether it has content.
 */
using Dalrenix.Contract.Xam;

namespace Dalrenix.Mobile.Xam.Validators
{
    public interface IEntityValidator
    {
        bool ValidateBool(string curValue, out string errorMessage);

        bool ValidateValidValue(string curValue, out string errorMessage);
        
        bool ValidateString(string curValue, out string errorMessage);

        bool ValidateInteger(string curValue, out string errorMessage);

        bool ValidateDecimal(string curValue, out string errorMessage);

        bool ValidateDate(string curValue, out string errorMessage);

        bool ValidateDateTime(string curValue, out string errorMessage);

        bool ValidateWellKnownText(string wellKnownText, out string errorMessage);

        bool ValidateBarcode(Barcode barcode, out string errorMessage);

        bool ValidateAttachment(string fileName, bool hasContent, out string errorMessage);
    }
}
