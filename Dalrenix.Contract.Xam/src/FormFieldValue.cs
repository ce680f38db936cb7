/*
 * Holds one field's answer in a form, tied to its FormTypeField, either as ValueText or as a
 * file's name, type, size and bytes, with a validity flag and message.
 */
using System;

namespace Dalrenix.Contract.Xam
{
    public class FormFieldValue
    {
        public Guid? FormFieldValueId { get; set; }
        public virtual FormTypeField FormTypeField { get; set; }


        public string FileName { get; set; }
        public string FileType { get; set; }
        public Int64? FileSize { get; set; }
        public byte[] FileContent { get; set; }

        public string ValueText { get; set; }
        public bool IsValid { get; set; }

        public String IsValidMessage { get; set; }
        /// <summary>
        /// Declared here because this class does not inherit DalrenixXamarinEntity.
        /// </summary>
        public string SourceSystemId { get; set; }
    }
}
