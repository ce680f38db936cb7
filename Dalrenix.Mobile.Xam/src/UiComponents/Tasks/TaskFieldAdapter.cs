/*
 * Adapts a TaskField to the entity UI, showing the field's name as the prompt. The value shown is
 * the attachment's name when an attachment exists, and the value text otherwise. HasAttachment
 * decides that choice and also drives AttachmentValue and the file-size Detail. Editability comes
 * from the constructor argument rather than from the field.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using System;

namespace Dalrenix.Mobile.Xam.UiComponents.Tasks
{
    class TaskFieldAdapter : AbstractEntityAdapter<TaskField>
    {
        private readonly bool _isEditable;
        private readonly TaskField _taskField;

        public TaskFieldAdapter(TaskField taskField, bool isEditable)
        {
            _taskField = taskField;
            _isEditable = isEditable;
        }

        public override TaskField Entity
        {
            get { return (_taskField); }
        }

        public override string Prompt
        {
            get { return _taskField.Name; }
        }

        public override string Value
        {
            get
            {
                // Whenever an attachment is set, its name is shown even if ValueText also holds
                // text.
                return (HasAttachment ? _taskField.Attachment.Name : _taskField.ValueText);
            }
        }

        public override MobileAttachment AttachmentValue
        {
            get
            { 
                // A new TaskAttachmentAdapter is built on every read, so two reads return
                // different objects.
                return (HasAttachment ? new TaskAttachmentAdapter(_taskField.Attachment) : null);
            }
        }

        public override bool Required
        {
            get
            {
                return _taskField.IsRequired;
            }
        }


        protected override Unit Unit
        {
            get
            {
                return _taskField.Unit;
            }
        }

        public override String Detail
        {
            // A detail appears only for an editable field whose attachment has a known size,
            // formatted by FileSizeToString. In every other case the detail is null.
            get { return (IsEditable && HasAttachment && AttachmentValue.FileSize.HasValue ? Dalrenix.Contract.Xam.Utilities.FileSizeToString(AttachmentValue.FileSize.Value, 1) : null); }
        }

        public override bool IsEditable
        {
            get { return _isEditable; }
        }

        public override bool IsNullable
        {
            get { return _taskField.IsNullable; }
        }

        private bool HasAttachment
        {
            // The null-conditional makes a null field read as having no attachment.
            get { return (_taskField?.Attachment != null); }
        }

    }
}
