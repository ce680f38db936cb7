using System;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Xamarin.Forms;
using System.Collections.Generic;
using Dalrenix.Mobile.Xam.Validators;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.UiComponents.Forms
{
    // Entity view model for form field values that are chosen from a list of valid values.
    // When an expression evaluator is given, the value is taken from its calculated value.
    internal class ValidValuesFormFieldViewModel : ValidValuesEntityViewModel<MobileFormFieldValue>
    {
        private readonly ExpressionEvaluator _expressionEvaluator;

        public ValidValuesFormFieldViewModel(AbstractEntityAdapter<MobileFormFieldValue> entity, List<string> validValues, IEntityValidator validator, ExpressionEvaluator expressionEvaluator) : base(entity, validValues, validator, SeparateRows)
        {
            if (expressionEvaluator != null)
            {
                _expressionEvaluator = expressionEvaluator;
                // Seeds the value now so the field shows the calculated result before any change
                // event is raised.
                CurrentValue = expressionEvaluator.CalculatedValue;
                // The handler keeps the calculated value in sync for as long as the evaluator
                // lives.
                _expressionEvaluator.CalculatedValueChanged += sender =>
                {
                    CurrentValue = _expressionEvaluator.CalculatedValue;
                };
            }
            _promptLabel.LineBreakMode = LineBreakMode.WordWrap;
            _valueLabel.LineBreakMode = LineBreakMode.WordWrap;
        }

        public override void Dispose()
        {
            // The evaluator is null when none was given.
            _expressionEvaluator?.Dispose();
            base.Dispose();
        }

        protected override void SetValueEntry(View valueEntry)
        {            
            // A field with an expression gets no value entry, so its calculated value cannot be
            // edited by hand.
            if (String.IsNullOrEmpty(_entityAdapter.Entity.FormTypeField.Expression))
            {
                base.SetValueEntry(valueEntry);
            }            
        }
    }
}
