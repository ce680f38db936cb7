/*
 * Extends FormType with deleted and value-needed flags and a typed view of its fields. Fields
 * stays the underlying list. MobileFields caches only the MobileFormTypeField entries; the cache
 * is built on first read and dropped whenever Fields is reassigned. Setting MobileFields copies
 * its items into a fresh base list and keeps the given list as the cache, so later in-place edits
 * to either list do not reach the other.
 */
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileFormType : FormType
    {
        private List<MobileFormTypeField> _mobileFields;

        public bool IsDeleted { get; set; }

        public bool HasValueNeeded { get; set; }

        public override List<FormTypeField> Fields
        {
            get
            {
                return base.Fields;
            }
            set
            {
                base.Fields = value;
                // Dropping the cache forces the next MobileFields read to rebuild from the new
                // Fields.
                _mobileFields = null;
            }
        }

        public List<MobileFormTypeField> MobileFields
        {
            get
            {
                if (Fields == null)
                {
                    // A null Fields gives null, not an empty list.
                    return null;
                }

                if (_mobileFields == null)
                {
                    _mobileFields = new List<MobileFormTypeField>();
                    foreach (var f in Fields)
                    {
                        // Plain FormTypeField entries are skipped, so the view can be shorter than
                        // Fields.
                        var mobileField = f as MobileFormTypeField;
                        if (mobileField != null)
                        {
                            _mobileFields.Add(mobileField);
                        }
                    }
                }

                return _mobileFields;
            }
            set
            {
                List<FormTypeField> fields = null;
                if (value != null)
                {
                    // The fields are copied one by one because the two list types are not
                    // assignable to each other.
                    fields = new List<FormTypeField>();
                    foreach (var f in value)
                    {
                        fields.Add(f);
                    }
                }

                // Assigning the base property skips the override, so the cache set next survives.
                base.Fields = fields;
                _mobileFields = value;
            }
        }
    }
}
