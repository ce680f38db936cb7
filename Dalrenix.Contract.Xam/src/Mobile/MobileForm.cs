/*
 * Extends Form with sync flags and a typed view over its field values. Values stays the underlying
 * list. MobileValues caches only the entries that are MobileFormFieldValue; the cache is built on
 * first read and cleared whenever Values is reassigned. Setting MobileValues copies its items into
 * a new base list and keeps the caller's list as the cache. The two lists agree only until either
 * one is changed in place, because adding to or removing from one does not touch the other.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileForm : Form, IMobileSyncEntity
    {
        private List<MobileFormFieldValue> _mobileValues;

        public Guid? Id { get { return FormId; } }

        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }

        public MobileFormType MobileFormType
        {
            // Uses as, so a FormType of another class reads as null instead of throwing.
            get { return FormType as MobileFormType; }
            set { FormType = value; }
        }

        public override List<FormFieldValue> Values
        {
            get
            {
                return base.Values;
            }
            set
            {
                base.Values = value;
                // Clearing the cache makes the next MobileValues read rebuild from the new list.
                _mobileValues = null;
            }
        }

        /// <summary>
        /// Newtonsoft skips this view, which holds only a subset of the objects in Values.
        /// </summary>
        [JsonIgnore]
        public List<MobileFormFieldValue> MobileValues
        {
            get
            {
                if (Values == null)
                {
                    // A null Values yields null, not an empty list, and leaves the cache unset.
                    return null;
                }

                if (_mobileValues == null)
                {
                    _mobileValues = new List<MobileFormFieldValue>();
                    foreach (var v in Values)
                    {
                        // Plain FormFieldValue entries are left out. For example, three values
                        // with one plain entry give a two-item view.
                        var mobileValue = v as MobileFormFieldValue;
                        if (mobileValue != null)
                        {
                            _mobileValues.Add(mobileValue);
                        }
                    }
                }

                return _mobileValues;
            }
            set
            {
                List<FormFieldValue> values = null;
                if (value != null)
                {
                    // A new list is needed because List<MobileFormFieldValue> cannot be assigned
                    // to List<FormFieldValue>.
                    values = new List<FormFieldValue>();
                    foreach (var v in value)
                    {
                        values.Add(v);
                    }
                }

                // Writes base.Values directly, which skips the override's cache reset; the cache
                // is then set to the caller's list.
                base.Values = values;
                _mobileValues = value;
            }
        }
    }
}
