/*
 * Plain, mutable description of one task field: its name, data type, value text or attachment,
 * unit, choice list and limits. TaskFieldAdapter reads these properties, and TaskInputModelFactory
 * uses them to choose an editor.
 */
using System;
using System.Collections.Generic;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.UiComponents.Tasks
{
    public class TaskField
    {
        public String Name { get; set; } 
        public DataType DataType { get; set; }
        public bool IsMultiline { get; set; } = false;
        public bool IsAttachment { get; set; } = false;

        public List<String> ValidValues { get; set; } = null;
        /// <summary>
        /// Only null counts as no choice list; an empty list still reports HasValidValues as true.
        /// </summary>
        public bool HasValidValues { get { return ValidValues != null; } }

        public String ValueText { get; set; }
        public MobileTaskAttachment Attachment { get; set; }
        public Unit Unit { get; set; }

        public bool IsNullable { get; set; }
        public bool IsRequired { get; set; }
        public decimal? MinValue { get; set; }
        public decimal? MaxValue { get; set; }
        public int? MaxLength { get; set; }
    }
}
