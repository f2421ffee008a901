/*
 * Holds one event's header, buffer context, two counts and three raw pointers, which are stored
 * and printed here but never dereferenced.
 */
using System;

namespace CYROTO.Services.EventTraceWindows
{
    public struct EventRecord
    {
        public EventHeader EventHeader;
        public BufferContext BufferContext;
        public ushort ExtendedDataCount;
        public ushort UserDataLength;
        /// <summary>
        /// IntPtr is 4 or 8 bytes depending on process bitness, so offsets from here on differ
        /// between 32-bit and 64-bit processes.
        /// </summary>
        public IntPtr ExtendedData;
        public IntPtr UserData;
        public IntPtr UserContext;

        public override string ToString()
        {
            return string.Format("[EventRecord: EventHeader={0}. BufferContext={1}. ExtendedDataCount={2}. UserDataLength={3}. ExtendedData={4}. UserData={5}. UserContext={6}]", this.EventHeader, this.BufferContext, this.ExtendedDataCount, this.UserDataLength,
                this.ExtendedData, this.UserData, this.UserContext);
        }
    }
}
