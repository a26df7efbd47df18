/*
 * Programmable data item carrying a latitude, tagged with the Latitude ID.
 */
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    public class LatitudeData : LatLongData
    {
        public LatitudeData() : base(ID.Latitude)
        {
        }
    }
}
