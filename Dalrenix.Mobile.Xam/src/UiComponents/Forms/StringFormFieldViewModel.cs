/*
 * Binds a single-line text form field to an optional expression evaluator, which seeds
 * CurrentValue and overwrites it on every change. A field with an expression text gets no value
 * entry.
 */
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Validators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Forms
{
	internal class StringFormFieldViewModel : StringEntityViewModel<MobileFormFieldValue>
	{
		private readonly ExpressionEvaluator _expressionEvaluator;

		public StringFormFieldViewModel(AbstractEntityAdapter<MobileFormFieldValue> entity, IEntityValidator validator, ExpressionEvaluator expressionEvaluator)
			: base(entity, validator, AbstractEntityViewModel<MobileFormFieldValue>.SeparateRows)
		{
			if (expressionEvaluator != null)
			{
				_expressionEvaluator = expressionEvaluator;
				CurrentValue = expressionEvaluator.CalculatedValue;
				// A later change in the computed result overwrites CurrentValue regardless of what
				// was entered.
				_expressionEvaluator.CalculatedValueChanged += delegate
				{
					CurrentValue = _expressionEvaluator.CalculatedValue;
				};
			}
			_promptLabel.LineBreakMode = LineBreakMode.WordWrap;
			_valueLabel.LineBreakMode = LineBreakMode.WordWrap;
		}

		public override void Dispose()
		{
			_expressionEvaluator?.Dispose();
			base.Dispose();
		}

		protected override void SetValueEntry(View valueEntry)
		{
			// A field with only a default value still gets its entry, so the user can change the
			// seeded text.
			if (string.IsNullOrEmpty(_entityAdapter.Entity.FormTypeField.Expression))
			{
				base.SetValueEntry(valueEntry);
			}
		}
	}
}
