/*
 * Defines one field of a FormType: its DataType and Unit, display order, numeric and length
 * limits, an optional list of valid values, an expression, a default, and flags for required,
 * attachment, accumulator and multiline input.
 */
using System;
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam
{
    public class FormTypeField
    {
        public Guid? FormTypeFieldId { get; set; }
        public String Name { get; set; }
        public String Label { get; set; }
        public String Description { get; set; }
        public DataType DataType { get; set; }
        public Unit Unit { get; set; }
        public int? DisplayOrder { get; set; }
        public decimal? MinValue { get; set; }
        public decimal? MaxValue { get; set; }
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        /// <summary>
        /// A flag kept apart from ValidValues; nothing here ties it to whether that list is null or
        /// empty.
        /// </summary>
        public bool HasValidValues { get; set; }
        public List<String> ValidValues { get; set; }
        public String Expression { get; set; }
        public bool IsRequired { get; set; }
        public bool IsAttachment { get; set; }
        public String DefaultValue { get; set; }
        public bool IsAccumulator { get; set; }
        public bool IsMultiline { get; set; }
        /// <summary>
        /// Declared here because this class does not inherit DalrenixXamarinEntity.
        /// </summary>
        public string SourceSystemId { get; set; }
    }
}
