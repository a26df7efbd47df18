using System.Collections.Generic;

namespace MelmeTec.Types
{
    /// <summary>
    /// A raw value with a resolution; the value times the resolution's entry in the table gives the scaled value.
    /// </summary>
    public class ScalableField<TRaw, TEnum, TScale> where TRaw : struct where TEnum : struct
    {
        internal readonly Field<TRaw, TEnum, TScale> resolution;

        public ScalableField(Dictionary<TEnum, TScale> resolutionValues)
        {
            resolution = new Field<TRaw, TEnum, TScale>(resolutionValues);
        }

        public TRaw Value { get; set; }

        public TEnum Resolution
        {
            get { return resolution.NamedValue; }
            set { resolution.NamedValue = value; }
        }
    }
}
