/*
 * Result of validating a user: a success flag plus an error message.
 */
namespace Dalrenix.Mobile.Xam.Models
{
    public class ValidateUserResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }
}
