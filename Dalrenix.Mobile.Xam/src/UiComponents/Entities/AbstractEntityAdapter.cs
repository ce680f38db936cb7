using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
    // Base adapter for entities that are displayed in an entity view model.
    // It provides default values for an entity of type T.
    internal abstract class AbstractEntityAdapter<T>
    {       
        public abstract T Entity { get; }

        public abstract string Prompt { get; }

        public virtual MobileAttachment AttachmentValue
        {
            get
            {
                // Callers must only read this on adapters that override it.
                throw new System.NotSupportedException();
            }
        }

        public abstract string Value { get; }

        public virtual bool HasValueNeeded { get { return false; } }

        public virtual bool Required { get { return false; } }

        protected abstract Unit Unit { get; }

        /// <summary>
        /// The object cast forces a reference null check, bypassing any == overload on Unit. A unit
        /// with code "kg" gives " kg", ready to append to the value; no unit gives "".
        /// </summary>
        public string UnitStr => (object)Unit != null ? (" " + Unit.Code) : "";

        public abstract string Detail { get; }

        /// <summary>
        /// Defaults let an adapter override only what its entity supports.
        /// </summary>
        public virtual bool IsNullable { get { return true; } }

        public abstract bool IsEditable { get; }

        public virtual string PreviousValue { get { return null; } }

        public virtual bool ShowDifference { get { return false; } }
    }
}
