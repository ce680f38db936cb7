/*
 * Internal holder of sign-in details and the identity they belong to; user and company IDs are
 * nullable, so either may be absent.
 */
using Dalrenix.Contract.Xam;
using System;

namespace Dalrenix.Mobile.Xam.Models
{
    internal class MobileCredentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public Guid? UserId { get; set; }

        public Guid? CompanyId { get; set; }

        public Role Role { get; set; }

        public bool RememberMe { get; set; }
    }
}
