/*
 * Extends Task with sync flags, a send-notification flag and a typed view over its attachments.
 * Attachments stays the underlying list. MobileAttachments caches only the MobileTaskAttachment
 * entries; the cache is built on first read and cleared whenever Attachments is reassigned.
 * Setting MobileAttachments copies the items into a fresh base list and keeps the given list as
 * the cache, so both agree only until either list is changed in place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dalrenix.Contract.Xam.Mobile
{
    /// <summary>
    /// Task binds to the type in the enclosing namespace, which takes precedence over the
    /// System.Threading.Tasks import; its TaskId and virtual Attachments show this.
    /// </summary>
    public class MobileTask : Task, IMobileSyncEntity
    {
        private List<MobileTaskAttachment> _mobileAttachments;

        public Guid? Id { get { return TaskId; } }

        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }

        public bool SendNotification { get; set; }

        public override List<TaskAttachment> Attachments
        {
            get
            {
                return base.Attachments;
            }
            set
            {
                base.Attachments = value;
                // Clearing the cache makes the next MobileAttachments read rebuild from the new
                // list.
                _mobileAttachments = null;
            }
        }

        /// <summary>
        /// Newtonsoft skips this view, which holds a subset of the objects in Attachments.
        /// </summary>
        [JsonIgnore]
        public List<MobileTaskAttachment> MobileAttachments
        {
            get
            {
                if (Attachments == null)
                {
                    // A null Attachments gives null here rather than an empty list.
                    return null;
                }

                if (_mobileAttachments == null)
                {
                    _mobileAttachments = new List<MobileTaskAttachment>();
                    foreach (var a in Attachments)
                    {
                        // Plain TaskAttachment entries are left out. For example, four attachments
                        // with one plain entry give a three-item view.
                        var mobileAttachment = a as MobileTaskAttachment;
                        if (mobileAttachment != null)
                        {
                            _mobileAttachments.Add(mobileAttachment);
                        }
                    }
                }

                return _mobileAttachments;
            }
            set
            {
                List<TaskAttachment> attachments = null;
                if (value != null)
                {
                    // A new list is needed because List<MobileTaskAttachment> cannot be assigned
                    // to List<TaskAttachment>.
                    attachments = new List<TaskAttachment>();
                    foreach (var a in value)
                    {
                        attachments.Add(a);
                    }
                }

                // Bypasses the override's setter, which would clear the cache set next. A null
                // value leaves both lists null.
                base.Attachments = attachments;
                _mobileAttachments = value;
            }
        }
    }
}
