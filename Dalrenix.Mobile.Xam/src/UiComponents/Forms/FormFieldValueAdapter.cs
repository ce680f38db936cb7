/*
 * Exposes a stored form field value to the generic entity view models. Prompt, requirement, unit
 * and expression come from the field definition, with file data as a fallback for attachments.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.UiComponents.Forms
{
	internal class FormFieldValueAdapter : AbstractEntityAdapter<MobileFormFieldValue>
	{
		private readonly bool _isEditable;

		private readonly MobileFormFieldValue _formFieldValue;

		internal FormFieldValueAdapter(MobileFormFieldValue formFieldValue, bool isEditable)
		{
			_formFieldValue = formFieldValue;
			_isEditable = isEditable;
		}

		public override MobileFormFieldValue Entity => _formFieldValue;

		public override string Prompt => _formFieldValue.FormTypeField.Label;

		public override string Value
		{
			get
			{
				// A null ValueText falls back to FileName, which may also be null.
				if (_formFieldValue.ValueText != null)
				{
					return _formFieldValue.ValueText;
				}
				return _formFieldValue.FileName;
			}
		}

		/// <summary>
		/// A new attachment adapter is built on every read.
		/// </summary>
		public override MobileAttachment AttachmentValue => new FormFieldAttachmentAdapter(_formFieldValue);

		public override bool Required => _formFieldValue.FormTypeField.IsRequired;

		protected override Unit Unit => _formFieldValue.FormTypeField.Unit;

		public override string Detail
		{
			get
			{
				// File size is shown only on read-only fields that have one; otherwise the detail
				// is the expression text, possibly null.
				if (_formFieldValue.FileSize.HasValue && !IsEditable)
				{
					return Dalrenix.Contract.Xam.Utilities.FileSizeToString(_formFieldValue.FileSize.Value, 1);
				}
				return _formFieldValue.FormTypeField.Expression;
			}
		}

		public override bool IsEditable => _isEditable;
	}
}
