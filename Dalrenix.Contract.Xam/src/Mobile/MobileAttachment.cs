/*
 * Adds new and deleted flags to Attachment and returns AttachmentId as the sync Id.
 */
using System;

namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileAttachment : Attachment, IMobileSyncEntity
    {
        public Guid? Id { get { return AttachmentId; } }

        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }
    }
}
