/*
 * Describes an event with two GUIDs, a descriptor, a decoding source, a run of int offsets and
 * counts, and a trailing inline property array, laid out sequentially so field order fixes each
 * offset. The name and message fields hold int offsets rather than strings, and nothing here
 * resolves them. The array is marshaled by value with SizeConst = 1, so a marshaled copy holds
 * exactly one EventPropertyInfo whatever PropertyCount says.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CYROTO.Services.EventTraceWindows
{
    public struct TraceEventInfo
    {
        public NativeGuid ProviderGuid;

        public NativeGuid EventGuid;

        public EventDescriptor EventDescriptor;

        public DecodingSource DecodingSource;

        public int ProviderNameOffset;

        public int LevelNameOffset;

        public int ChannelNameOffset;

        public int KeywordsNameOffset;

        public int TaskNameOffset;
        public int OpcodeNameOffset;

        public int EventMessageOffset;

        public int ProviderMessageOffset;

        public int BinaryXMLOffset;

        public int BinaryXMLSize;

        public int ActivityIDNameOffset;

        public int RelatedActivityIDNameOffset;

        public int PropertyCount;

        public int TopLevelPropertyCount;

        public TemplateFlags Flags;

        /// <summary>
        /// In a struct created with default this array is null, which ToString prints as Null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public EventPropertyInfo[] EventPropertyInfoArray;

        public override string ToString()
        {
            // Each element is followed by a comma, so two elements print as "a,b," with a trailing
            // comma.
            return string.Format("[TraceEventInfo: ProviderGuid={0}. EventGuid={1}. EventDescriptor={2}. DecodingSource={3}. ProviderNameOffset={4}. LevelNameOffset={5}. ChannelNameOffset={6}. KeywordsNameOffset={7}. TaskNameOffset={8}. OpcodeNameOffset={9}. EventMessageOffset={10}. ProviderMessageOffset={11}. BinaryXMLOffset={12}. BinaryXMLSize={13}. ActivityIDNameOffset={14}. RelatedActivityIDNameOffset={15}. PropertyCount={16}. TopLevelPropertyCount={17}. Flags={18}. EventPropertyInfoArray={19}]", this.ProviderGuid, this.EventGuid, this.EventDescriptor, this.DecodingSource, this.ProviderNameOffset, this.LevelNameOffset, this.ChannelNameOffset, this.KeywordsNameOffset, this.TaskNameOffset, this.OpcodeNameOffset, this.EventMessageOffset, this.ProviderMessageOffset, this.BinaryXMLOffset, this.BinaryXMLSize, this.ActivityIDNameOffset, this.RelatedActivityIDNameOffset, this.PropertyCount, this.TopLevelPropertyCount, this.Flags, (this.EventPropertyInfoArray != null ? this.EventPropertyInfoArray.Aggregate(new StringBuilder(), (sb, x) => sb.Append(x).Append(',')).ToString() : "Null"));
        }
    }
}
