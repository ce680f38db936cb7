/*
 * Adds new and deleted flags to Note and returns NoteId as the sync Id.
 */
using System;

namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileNote : Note, IMobileSyncEntity
    {
        public Guid? Id { get { return NoteId; } }

        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }
    }
}
