/*
 * Adds a deleted flag to User and defines a plain pair of user name and password strings.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileUser : User
    {
        public bool IsDeleted { get; set; }
    }

    public class ValidateMobileUserParameters
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
