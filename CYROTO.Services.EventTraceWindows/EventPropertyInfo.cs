/*
 * Describes one property as a sequential 24-byte record: two ints, an 8-byte union, two 2-byte
 * unions and a trailing int, so field order fixes every offset.
 */
using System;

namespace CYROTO.Services.EventTraceWindows
{
    public struct EventPropertyInfo
    {
        public PropertyFlags Flags;
        public int NameOffset;
        /// <summary>
        /// Starts at offset 8; both views of this union span the same eight bytes.
        /// </summary>
        public AnonymousUnion1 AnonymousUnion1;
        public AnonymousUnion2 AnonymousUnion2;
        public AnonymousUnion3 AnonymousUnion3;
        public int Reserved;

        public override string ToString()
        {
            return string.Format("[EventPropertyInfo: Flags={0}. NameOffset={1}. AnonymousUnion1={2}. AnonymousUnion2={3}. AnonymousUnion3={4}. Reserved={5}]", this.Flags, this.NameOffset, this.AnonymousUnion1, this.AnonymousUnion2, this.AnonymousUnion3,
                this.Reserved);
        }
    }
}
