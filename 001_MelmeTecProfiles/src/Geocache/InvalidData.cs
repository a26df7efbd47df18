/*
 * Programmable data item tagged with the Invalid ID, adding no fields.
 */
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    public class InvalidData : ProgrammableData
    {
        public InvalidData (  ) : base(ID.Invalid) 
        {
        }
    }
}
