/*
 * Defines a form template for an AssetType, with how often it is needed, its next due date, and
 * the list of FormTypeField definitions it contains.
 */
using System;
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam
{
    public class FormType : DalrenixXamarinEntity
    {
        public Guid? FormTypeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public AssetType AssetType { get; set; }
        public int? FrequencyNeeded { get; set; }
        public DateTime? ValueNeededDate { get; set; }
        public virtual List<FormTypeField> Fields { get; set; }
    }
}
