/*
 * Supplies values for parameters in form field expressions by prefix. Field: reads the live
 * CurrentValue of a registered form field view model. PrevField: reads a value from
 * GetPreviousFormFieldValues for the asset, form type, EffectiveDate and form id. Property: reads
 * the asset's current property value. Each text is offered as a number first, then as a DateTime,
 * and otherwise as the raw string. One instance serves every evaluator of a form, so its model
 * list and EffectiveDate are shared state.
 */
using System;
using System.Collections.Generic;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using NCalc;

namespace Dalrenix.Mobile.Xam.UiComponents.Forms
{
	internal class ExpressionParameterEvaluator
	{
		private readonly Asset _asset;

		private readonly FormType _formType;

		private readonly Guid? _formId;
		
		/// <summary>
		/// The factory fills this list after each view model is created, so a field can only be
		/// found once its model exists.
		/// </summary>
		private readonly List<AbstractEntityViewModel<MobileFormFieldValue>> _formFieldModels;

		public ExpressionParameterEvaluator(Asset asset, FormType formType, Guid? formId, DateTime? effectiveDate)
		{
			_asset = asset;
			_formType = formType;
			_formId = formId;
			_formFieldModels = new List<AbstractEntityViewModel<MobileFormFieldValue>>();
			// Without a form date, the current local time is used.
			EffectiveDate = (effectiveDate ?? DateTime.Now);
		}

		public void AddFormFieldModel(AbstractEntityViewModel<MobileFormFieldValue> formFieldModel)
		{
			_formFieldModels.Add(formFieldModel);
		}

		public void EvaluateParameter(string parameterName, ParameterArgs args)
		{
			// Prefixes match ignoring case, and the rest is the field name; for example
			// "Field:Depth" gives "Depth" via Substring(6).
			if (parameterName.StartsWith("Field:", StringComparison.OrdinalIgnoreCase))
			{
				AbstractEntityViewModel<MobileFormFieldValue> formFieldModel = GetFormFieldModel(parameterName.Substring(6));
				if (formFieldModel == null)
				{
					// An unknown name leaves args.Result unset, so the parameter stays unresolved.
					return;
				}
				// Number parsing is tried before date parsing, so text that both could read is
				// passed as a double.
				if (Utilities.DoubleUtil.TryParseFromDb(formFieldModel.CurrentValue, out double result))
				{
					args.Result = result;
				}
				else if (DateTime.TryParse(formFieldModel.CurrentValue, out DateTime result2))
				{
					args.Result = result2;
				}
				else
				{
					args.Result = formFieldModel.CurrentValue;
				}
			}
			else if (parameterName.StartsWith("PrevField:", StringComparison.OrdinalIgnoreCase))
			{
				MobileFormFieldValue previousFormFieldValue = GetPreviousFormFieldValue(parameterName.Substring(10));
				if (previousFormFieldValue?.ValueText == null)
				{
					return;
				}
				if (Utilities.DoubleUtil.TryParseFromDb(previousFormFieldValue.ValueText, out double result3))
				{
					args.Result = result3;
				}
				else if (DateTime.TryParse(previousFormFieldValue.ValueText, out DateTime result4))
				{
					args.Result = result4;
				}
				else
				{
					args.Result = previousFormFieldValue.ValueText;
				}
			}
			else
			{
				// Names with none of the three prefixes are left unresolved.
				if (!parameterName.StartsWith("Property:", StringComparison.OrdinalIgnoreCase))
				{
					return;
				}
				MobileProperty property = GetProperty(parameterName.Substring(9));
				if (property == null)
				{
					return;
				}
				if (Utilities.DoubleUtil.TryParseFromDb(property.ValueText, out double result5))
				{
					args.Result = result5;
				}
				else if (DateTime.TryParse(property.ValueText, out DateTime result6))
				{
					args.Result = result6;
				}
				else
				{
					args.Result = property.ValueText;
				}
			}
		}

		private AbstractEntityViewModel<MobileFormFieldValue> GetFormFieldModel(string formTypeFieldName)
		{
			if (formTypeFieldName == null)
			{
				return null;
			}
			foreach (AbstractEntityViewModel<MobileFormFieldValue> formFieldModel in _formFieldModels)
			{
				// If two fields share a name, the first case-insensitive match wins.
				if (formTypeFieldName.Equals(formFieldModel.Entity?.FormTypeField?.Name, StringComparison.OrdinalIgnoreCase))
				{
					return formFieldModel;
				}
			}
			return null;
		}

		private MobileFormFieldValue GetPreviousFormFieldValue(string formTypeFieldName)
		{
			if (formTypeFieldName == null)
			{
				return null;
			}
			// This query runs for every PrevField parameter on each evaluation and passes the
			// current EffectiveDate, which HandleEffectiveDateChanged updates.
			List<MobileFormFieldValue> previousFormFieldValues = Services.DatabaseService.Instance.GetPreviousFormFieldValues(_asset.AssetId.Value, _formType.FormTypeId.Value, EffectiveDate, _formId, true, null);
			if (previousFormFieldValues == null)
			{
				return null;
			}
			foreach (MobileFormFieldValue item in previousFormFieldValues)
			{
				if (formTypeFieldName.Equals(item.FormTypeField.Name, StringComparison.OrdinalIgnoreCase))
				{
					return item;
				}
			}
			return null;
		}

		private MobileProperty GetProperty(string propertyTypeName)
		{
			if (propertyTypeName == null)
			{
				return null;
			}
			// A missing asset or asset id means no property can be found.
			Guid? assetId = _asset?.AssetId;
			if (!assetId.HasValue)
			{
				return null;
			}
			List<MobilePropertyType> propertyTypesWithCurrentValue = Services.DatabaseService.Instance.GetPropertyTypesWithCurrentValue(assetId.Value, null);
			if (propertyTypesWithCurrentValue == null)
			{
				return null;
			}
			foreach (MobilePropertyType item in propertyTypesWithCurrentValue)
			{
				if (propertyTypeName.Equals(item?.Name, StringComparison.OrdinalIgnoreCase))
				{
					// Returns the matching type's CurrentValue; the caller treats null as
					// unresolved.
					return item.CurrentValue;
				}
			}
			return null;
		}

		public DateTime EffectiveDate
		{
			get;
			set;
		}
	}
}
