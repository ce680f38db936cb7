/*
 * Shows a barcode under the fixed prompt "Barcode", with the text from BarcodeUtil.ToString as its
 * displayed value. It has no unit and no detail line, and it is always reported as editable.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.UiComponents.Entities;

namespace Dalrenix.Mobile.Xam.UiComponents.Properties
{
    class BarcodeAdapter : AbstractEntityAdapter<Barcode>
    {
        private readonly Barcode _barcode;

        /// <summary>
        /// The barcode is kept exactly as passed; Value converts it to text again on every read
        /// rather than caching the string.
        /// </summary>
        internal BarcodeAdapter(Barcode barcode)
        {
            _barcode = barcode;
        }

        public override Barcode Entity
        {
            get { return (_barcode); }
        }

        public override string Prompt
        {
            get { return ("Barcode"); }
        }

        public override string Value
        {
            get { return (BarcodeUtil.ToString(_barcode)); }
        }

        protected override Unit Unit
        {
            get { return (null); }
        }

        public override string Detail
        {
            get { return (null); }
        }

        public override bool IsEditable
        {
            get { return (true); }
        }
    }
}
