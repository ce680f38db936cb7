/*
 * Adapts one named setting of any type to the entity UI. It stores the name, the raw value and the
 * display string at construction and returns them unchanged. It has no unit and no detail, always
 * reports itself editable, and never reports itself nullable.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.UiComponents.Entities;

namespace Dalrenix.Mobile.Xam.UiComponents.Settings
{
    class SettingAdapter<T> : AbstractEntityAdapter<T>
    {
        private readonly T _entity;
        private readonly string _name;
        private readonly string _value;

        /// <summary>
        /// The display string comes from value.ToString(), so a null reference-type value throws
        /// NullReferenceException here; the three-argument overload takes the string explicitly.
        /// </summary>
        internal SettingAdapter(string name, T value) : this (name, value, value.ToString()) {}

        /// <summary>
        /// Lets callers show text that differs from the value's ToString, as the boolean factory
        /// does with "Yes" and "No".
        /// </summary>
        internal SettingAdapter(string name, T value, string valueString)
        {
            this._name = name;
            this._entity = value;
            this._value = valueString;
        }

        public override T Entity
        {
            get
            {
                return (_entity);
            }
        }

        public override string Prompt
        {
            get
            {
                return (_name);
            }
        }

        public override string Value
        {
            get
            {
                return (_value);
            }
        }

        protected override Unit Unit { get { return (null); } }

        public override string Detail
        {
            get
            {
                return (null);
            }
        }

        public override bool IsEditable
        {
            get
            {
                return (true);
            }
        }

        public override bool IsNullable
        {
            get
            {
                return (false);
            }
        }
    }
}
