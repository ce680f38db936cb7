/*
 * Adds new and deleted flags to Property and returns PropertyId as the sync Id.
 */
using System;

namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileProperty : Property, IMobileSyncEntity
    {
        public Guid? Id { get { return PropertyId; } }

        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }
    }
}
