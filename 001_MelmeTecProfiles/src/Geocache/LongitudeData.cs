/*
 * Programmable data item carrying a longitude, tagged with the Longitude ID.
 */
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    public class LongitudeData : LatLongData
    {
        public LongitudeData() : base(ID.Longitude)
        {
        }
    }
}
