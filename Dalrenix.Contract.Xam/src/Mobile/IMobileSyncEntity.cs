/*
 * Contract for an optional Guid identity plus settable new and deleted flags.
 */
using System;

namespace Dalrenix.Contract.Xam.Mobile
{
    public interface IMobileSyncEntity
    {
        Guid? Id { get; }

        bool IsNew { get; set; }

        bool IsDeleted { get; set; }
    }
}
