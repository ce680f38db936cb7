/*
 * Wraps a location given as well-known text under the fixed prompt "Location". The text is parsed
 * into a GeoCoordinate once, at construction. The coordinate is formatted back with
 * GeoCoordinateUtil.FormatForDb each time Value is read.
 */
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Contract.Xam;

namespace Dalrenix.Mobile.Xam.UiComponents.Properties
{
    class WellKnownTextAdapter : AbstractEntityAdapter<GeoCoordinate>
    {
        private readonly GeoCoordinate _coordinate;

        internal WellKnownTextAdapter(string wellKnownText)
        {
            // Parsing happens only here, so later reads of Entity and Value reflect the coordinate
            // parsed from the constructor's string, not the string itself.
            _coordinate = GeoCoordinateUtil.ParseFromDb(wellKnownText);
        }

        public override GeoCoordinate Entity
        {
            get { return (_coordinate); }
        }

        public override string Prompt
        {
            get { return ("Location"); }
        }

        public override string Value
        {
            get { return (GeoCoordinateUtil.FormatForDb(_coordinate)); }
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
