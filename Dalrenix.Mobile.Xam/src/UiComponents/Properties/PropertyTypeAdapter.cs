/*
 * Presents a mobile property type to the entity UI. It shows the type's name as the prompt, the
 * current value's text as the value, and the type's own unit. A "Last Modified" detail line
 * reports when the current value last changed, and the adapter is always editable.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.UiComponents.Entities;

namespace Dalrenix.Mobile.Xam.UiComponents.Properties
{
    internal class PropertyTypeAdapter : AbstractEntityAdapter<MobilePropertyType>
    {
        private readonly MobilePropertyType PropertyType;

        internal PropertyTypeAdapter(MobilePropertyType propertyType)
        {
            PropertyType = propertyType;
        }

        public override MobilePropertyType Entity
        {
            get { return (PropertyType); }
        }

        public override string Prompt
        {
            get { return (PropertyType.Name); }
        }

        public override string Value
        {
            // When the property has no current value, Value is null rather than an empty string.
            get { return (PropertyType.CurrentValue?.ValueText); }
        }

        protected override Unit Unit
        {
            get { return (PropertyType.Unit); }
        }

        public override string Detail
        {
            get
            {
                // The date is null either when CurrentValue is missing or when it carries no date.
                // For example, no current value yields "Last Modified: N/A"; otherwise the date is
                // formatted by DateTimeUtil.FormatForUi.
                var lastModifiedDate = PropertyType.CurrentValue?.LastModifiedDate;
                return ("Last Modified: " + (!lastModifiedDate.HasValue ? "N/A" : DateTimeUtil.FormatForUi(lastModifiedDate)));
            }
        }

        public override bool IsEditable
        {
            get { return (true); }
        }
    }
}
