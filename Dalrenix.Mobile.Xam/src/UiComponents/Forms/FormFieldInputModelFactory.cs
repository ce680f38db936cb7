/*
 * Builds the view model for one form field value, choosing its kind from the field definition.
 * Every built model is registered with a single ExpressionParameterEvaluator created for the whole
 * form. That shared evaluator goes to each field's ExpressionEvaluator, so expressions can refer
 * to other fields by name. Such references resolve only for fields created through the same
 * factory.
 */
using System;
using System.Threading;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;

namespace Dalrenix.Mobile.Xam.UiComponents.Forms
{
	internal class FormFieldInputModelFactory
	{
		private readonly ExpressionParameterEvaluator _parameterEvaluator;

		private readonly BusyIndicator _busyIndicator;

		private readonly IProvider<CancellationTokenSource> _downloadCancelTokenSourceProvider;

		public FormFieldInputModelFactory(Form form, BusyIndicator busyIndicator, IProvider<CancellationTokenSource> downloadCancelTokenSourceProvider)
		{
			// The form's asset, type, id and effective date feed the PrevField and Property
			// lookups for all fields.
			_parameterEvaluator = new ExpressionParameterEvaluator(form.Asset, form.FormType, form.FormId, form.EffectiveDate);
			_busyIndicator = busyIndicator;
			_downloadCancelTokenSourceProvider = downloadCancelTokenSourceProvider;
		}

		public AbstractEntityViewModel<MobileFormFieldValue> Create(MobileFormFieldValue formFieldValue, bool isEditable)
		{
			AbstractEntityViewModel<MobileFormFieldValue> abstractEntityViewModel;
			FormTypeField formTypeField = formFieldValue.FormTypeField;
			Guid? dataTypeId = formTypeField.DataType?.DataTypeId;
			FormFieldValueAdapter formFieldValueAdapter = new FormFieldValueAdapter(formFieldValue, isEditable);
			FormFieldValidator validator = new FormFieldValidator(formFieldValue.MobileFormTypeField);
			ExpressionEvaluator expressionEvaluator = null;
			// Read-only fields get no evaluator, so their value is never recomputed.
			if (isEditable)
			{
				expressionEvaluator = ExpressionEvaluator.CreateExpressionEvaluator(formTypeField, _parameterEvaluator);
			}
			// The order of these checks matters. A field with valid values always uses the
			// valid-values model, whatever its data type. Attachments come next and take no
			// evaluator.
			if (formTypeField.HasValidValues)
			{
				abstractEntityViewModel = new ValidValuesFormFieldViewModel(formFieldValueAdapter, formTypeField.ValidValues, validator, expressionEvaluator);
			}
			else if (formTypeField.IsAttachment)
			{
				abstractEntityViewModel = new AttachmentEntityViewModel<MobileFormFieldValue>(formFieldValueAdapter, validator, _busyIndicator, _downloadCancelTokenSourceProvider);
			}
			else if (DataType.BooleanTypeId.Equals(dataTypeId))
			{
				abstractEntityViewModel = new BooleanFormFieldViewModel(formFieldValueAdapter, validator, expressionEvaluator);
			}
			else if (DataType.IntegerTypeId.Equals(dataTypeId))
			{
				abstractEntityViewModel = new IntegerFormFieldViewModel(formFieldValueAdapter, validator, expressionEvaluator);
			}
			else if (DataType.DecimalTypeId.Equals(dataTypeId))
			{
				abstractEntityViewModel = new DecimalFormFieldViewModel(formFieldValueAdapter, validator, expressionEvaluator);
			}
			else if (DataType.TextTypeId.Equals(dataTypeId))
			{
				abstractEntityViewModel = (formTypeField.IsMultiline ? new LongStringFormFieldViewModel(formFieldValueAdapter, validator, expressionEvaluator) : ((AbstractEntityViewModel<MobileFormFieldValue>)new StringFormFieldViewModel(formFieldValueAdapter, validator, expressionEvaluator)));
			}
			else if (DataType.DateTypeId.Equals(dataTypeId))
			{
				abstractEntityViewModel = new DateFormFieldViewModel(formFieldValueAdapter, validator, expressionEvaluator);
			}
			else
			{
				if (!DataType.DateTimeTypeId.Equals(dataTypeId))
				{
					// An unrecognised data type returns null, and the field is not registered.
					return null;
				}
				abstractEntityViewModel = new DateTimeFormFieldViewModel(formFieldValueAdapter, validator, expressionEvaluator);
			}
			// The evaluator built above ran its first computation before this line. An expression
			// that refers to this field, or to fields created later, sees them only on a later
			// recomputation.
			_parameterEvaluator.AddFormFieldModel(abstractEntityViewModel);
			return abstractEntityViewModel;
		}
	}
}
