/*
 * Computes a form field's text value from an NCalc expression, taken from the field's Expression
 * or, when that is empty, its DefaultValue. A shared ExpressionParameterEvaluator resolves the
 * expression's parameters. Three MessagingCenter messages trigger a recomputation: saved
 * properties, a changed field value, or a new form effective date. CalculatedValueChanged fires
 * only when the resulting text differs from the previous one, and Dispose ends all three
 * subscriptions.
 */
using System;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Utilities.Xam;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using NCalc;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Forms
{
	internal class ExpressionEvaluator
	{
		public delegate void CalculatedValueChangedEventHandler(ExpressionEvaluator sender);

		private readonly FormTypeField _formTypeField;

		private readonly Expression _expression;

		private readonly ExpressionParameterEvaluator _parameterEvaluator;

		public event CalculatedValueChangedEventHandler CalculatedValueChanged;

		private ExpressionEvaluator(FormTypeField formTypeField, ExpressionParameterEvaluator parameterEvaluator)
		{
			_formTypeField = formTypeField;
			_parameterEvaluator = parameterEvaluator;
			_expression = new Expression(GetExpressionText(formTypeField));
			_expression.EvaluateFunction += NCalcExtensions.DateFunctionEvaluator;
			_expression.EvaluateParameter += parameterEvaluator.EvaluateParameter;
			// No handler can be attached yet, so this first result is stored without raising
			// CalculatedValueChanged; the view models read it directly.
			ComputeValue();
			MessagingCenter.Subscribe<PropertiesPage>(this, "PropertiesSaved", HandlePropertiesChanged);
			MessagingCenter.Subscribe<AbstractEntityViewModel<MobileFormFieldValue>>(this, "EntityValueChanged", HandleEntityValueChanged);
			MessagingCenter.Subscribe<FormsPage, DateTime>(this, "FormEffectiveDateChanged", HandleEffectiveDateChanged);
		}

		public static ExpressionEvaluator CreateExpressionEvaluator(FormTypeField formTypeField, ExpressionParameterEvaluator parameterEvaluator)
		{
			// Returns null when both Expression and DefaultValue are empty, so callers must handle
			// a missing evaluator.
			if (!string.IsNullOrEmpty(GetExpressionText(formTypeField)))
			{
				return new ExpressionEvaluator(formTypeField, parameterEvaluator);
			}
			return null;
		}

		public void Dispose()
		{
			MessagingCenter.Unsubscribe<PropertiesPage>(this, "PropertiesSaved");
			MessagingCenter.Unsubscribe<AbstractEntityViewModel<MobileFormFieldValue>>(this, "EntityValueChanged");
			MessagingCenter.Unsubscribe<FormsPage, DateTime>(this, "FormEffectiveDateChanged");
		}

		private void HandlePropertiesChanged(PropertiesPage sender)
		{
			ComputeValue();
		}

		private void HandleEntityValueChanged(AbstractEntityViewModel<MobileFormFieldValue> sender)
		{
			ComputeValue();
		}

		private void HandleEffectiveDateChanged(FormsPage sender, DateTime effectiveDate)
		{
			// The date is set on the shared parameter evaluator, so it affects every evaluator
			// using it, including PrevField lookups.
			_parameterEvaluator.EffectiveDate = effectiveDate;
			ComputeValue();
		}

		private void ComputeValue()
		{
			// The old value is kept so the finally block can tell whether the result changed.
			string calculatedValue = CalculatedValue;
			try
			{
				object obj = _expression.Evaluate();
				if (obj == null)
				{
					CalculatedValue = null;
				}
				else if (DataType.DateTypeId.Equals(_formTypeField.DataType.DataTypeId) || DataType.DateTimeTypeId.Equals(_formTypeField.DataType.DataTypeId))
				{
					// Date and date-time fields accept a DateTime result or a string that
					// DateTime.TryParse reads. Any other result leaves null for the formatter.
					DateTime? dateTime = default(DateTime?);
					if (obj is DateTime)
					{
						dateTime = (obj as DateTime?);
					}
					else if (obj is string && DateTime.TryParse(obj as string, out DateTime result))
					{
						dateTime = result;
					}
					CalculatedValue = (DataType.DateTimeTypeId.Equals(_formTypeField.DataType.DataTypeId) ? DateTimeUtil.FormatForUi(dateTime) : DateUtil.FormatForUi(dateTime));
				}
				else if (DataType.DecimalTypeId.Equals(_formTypeField.DataType.DataTypeId))
				{
					CalculatedValue = DecimalUtil.FormatForDb(obj.ToString());
				}
				else if (DataType.IntegerTypeId.Equals(_formTypeField.DataType.DataTypeId))
				{
					// This round-trips through int.Parse. A result of 7 gives "7", while 7.5 gives
					// "7.5", which int.Parse rejects, so the catch sets null.
					CalculatedValue = int.Parse(obj.ToString()).ToString();
				}
				else
				{
					CalculatedValue = obj.ToString();
				}
			}
			catch (Exception)
			{
				// Any exception during evaluation or conversion yields null instead of
				// propagating.
				CalculatedValue = null;
			}
			finally
			{
				// The values are compared as strings, so equal text from a new evaluation raises
				// no event.
				if (CalculatedValue != calculatedValue && this.CalculatedValueChanged != null)
				{
					this.CalculatedValueChanged(this);
				}
			}
		}

		private static string GetExpressionText(FormTypeField formTypeField)
		{
			if (!string.IsNullOrEmpty(formTypeField.Expression))
			{
				return formTypeField.Expression;
			}
			return formTypeField.DefaultValue;
		}

		public string CalculatedValue
		{
			get; private set;
		}
	}
}
