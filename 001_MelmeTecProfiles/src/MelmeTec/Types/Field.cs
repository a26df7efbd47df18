using System;
using System.Collections.Generic;

namespace MelmeTec.Types
{
    /// <summary>
    /// A raw page field that is also read as an enum, with a table giving each enum value's scale.
    /// </summary>
    internal class Field<TRaw, TEnum, TScale> where TRaw : struct where TEnum : struct
    {
        private readonly Dictionary<TEnum, TScale> mapping;

        internal Field(Dictionary<TEnum, TScale> mapping)
        {
            this.mapping = mapping;
        }

        public TRaw Value { get; set; }

        public TEnum NamedValue
        {
            get { return (TEnum)Enum.ToObject(typeof(TEnum), Value); }
            set { Value = (TRaw)Convert.ChangeType(value, typeof(TRaw)); }
        }
    }
}
