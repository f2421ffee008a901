/*
 * Holds ETW provider and class GUIDs as NativeGuid values, each with the braced form written above
 * it. EventTraceHelper uses three of them: GUID_SESSION for the session's WNode,
 * GUID_PROVIDER_ID_KERNEL_NETWORK for enabling and disabling the provider, and GUID_EVENT_TRACE_ID
 * to skip records in the callback.
 */
namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// Each value splits its GUID into Data1 (32 bits), Data2 and Data3 (16 bits each) and an
    /// eight-byte Data4 taken from the last two groups. For example,
    /// {7DD42A49-5329-4832-8DFD-43D979153A88} becomes Data1 0x7DD42A49, Data2 0x5329, Data3 0x4832
    /// and Data4 8D FD 43 D9 79 15 3A 88. The fields are static and not readonly because
    /// EnableTraceEx2 takes the provider GUID by ref, and C# rejects a static readonly field as a
    /// ref argument outside a static constructor.
    /// </summary>
    public class KernelLoggerConstants
    {
        // {7DD42A49-5329-4832-8DFD-43D979153A88}
        public static NativeGuid GUID_PROVIDER_ID_KERNEL_NETWORK = new NativeGuid { Data1 = 0x7DD42A49, Data2 = 0x5329, Data3 = 0x4832, Data4 = new byte[] { 0x8D, 0xFD, 0x43, 0xD9, 0x79, 0x15, 0x3A, 0x88 } };

        // {DD4960D0-2D86-42CF-B882-EAC0C16E1889}
        public static NativeGuid GUID_SESSION = new NativeGuid { Data1 = 0xDD4960D0, Data2 = 0x2D86, Data3 = 0x42CF, Data4 = new byte[] { 0xB8, 0x82, 0xEA, 0xC0, 0xC1, 0x6E, 0x18, 0x89 } };

        // {68fdd900-4a3e-11d1-84F4-0000F80464E3}
        public static NativeGuid GUID_EVENT_TRACE_ID = new NativeGuid { Data1 = 0x68fdd900, Data2 = 0x4a3e, Data3 = 0x11d1, Data4 = new byte[] { 0x84, 0xF4, 0x00, 0x00, 0xF8, 0x04, 0x64, 0xe3 } };

        // {9e814aad-3204-11d2-9a82-006008a86939}
        public static NativeGuid GUID_SYSTEM_TRACE = new NativeGuid { Data1 = 0x9e814aad, Data2 = 0x3204, Data3 = 0x11d2, Data4 = new byte[] { 0x9a, 0x82, 0x00, 0x60, 0x08, 0xa8, 0x69, 0x39 } };

        // {45d8cccd-539f-4b72-a8b7-5c683142609a}
        public static NativeGuid GUID_ALPC = new NativeGuid { Data1 = 0x45d8cccd, Data2 = 0x539f, Data3 = 0x4b72, Data4 = new byte[] { 0xa8, 0xb7, 0x5c, 0x68, 0x31, 0x42, 0x60, 0x9a } };

        // {3d6fa8d4-fe05-11d0-9dda-00c04fd7ba7c}
        public static NativeGuid GUID_DISK_IO = new NativeGuid { Data1 = 0x3d6fa8d4, Data2 = 0xfe05, Data3 = 0x11d0, Data4 = new byte[] { 0x9d, 0xda, 0x00, 0xc0, 0x4f, 0xd7, 0xba, 0x7c } };

        // {01853a65-418f-4f36-aefc-dc0f1d2fd235}
        public static NativeGuid GUID_EVENT_TRACE_CONFIG = new NativeGuid { Data1 = 0x01853a65, Data2 = 0x418f, Data3 = 0x4f36, Data4 = new byte[] { 0xae, 0xfc, 0xdc, 0x0f, 0x1d, 0x2f, 0xd2, 0x35 } };

        // {90cbdc39-4a3e-11d1-84f4-0000f80464e3}
        public static NativeGuid GUID_FILE_IO = new NativeGuid { Data1 = 0x90cbdc39, Data2 = 0x4a3e, Data3 = 0x11d1, Data4 = new byte[] { 0x84, 0xf4, 0x00, 0x00, 0xf8, 0x04, 0x64, 0xe3 } };

        // {2cb15d1d-5fc1-11d2-abe1-00a0c911f518}
        public static NativeGuid GUID_IMAGE_LOAD = new NativeGuid { Data1 = 0x2cb15d1d, Data2 = 0x5fc1, Data3 = 0x11d2, Data4 = new byte[] { 0xab, 0xe1, 0x00, 0xa0, 0xc9, 0x11, 0xf5, 0x18 } };

        // {3d6fa8d3-fe05-11d0-9dda-00c04fd7ba7c}
        public static NativeGuid GUID_PAGE_FAULT = new NativeGuid { Data1 = 0x3d6fa8d3, Data2 = 0xfe05, Data3 = 0x11d0, Data4 = new byte[] { 0x9d, 0xda, 0x00, 0xc0, 0x4f, 0xd7, 0xba, 0x7c } };

        // {ce1dbfb4-137e-4da6-87b0-3f59aa102cbc}
        public static NativeGuid GUID_PERF_INFO = new NativeGuid { Data1 = 0xce1dbfb4, Data2 = 0x137e, Data3 = 0x4da6, Data4 = new byte[] { 0x87, 0xb0, 0x3f, 0x59, 0xaa, 0x10, 0x2c, 0xbc } };

        // {3d6fa8d0-fe05-11d0-9dda-00c04fd7ba7c}
        public static NativeGuid GUID_PROCESS = new NativeGuid { Data1 = 0x3d6fa8d0, Data2 = 0xfe05, Data3 = 0x11d0, Data4 = new byte[] { 0x9d, 0xda, 0x00, 0xc0, 0x4f, 0xd7, 0xba, 0x7c } };

        // {ae53722e-c863-11d2-8659-00c04fa321a1}
        public static NativeGuid GUID_REGISTRY = new NativeGuid { Data1 = 0xae53722e, Data2 = 0xc863, Data3 = 0x11d2, Data4 = new byte[] { 0x86, 0x59, 0x0, 0xc0, 0x4f, 0xa3, 0x21, 0xa1 } };

        // {d837ca92-12b9-44a5-ad6a-3a65b3578aa8}
        public static NativeGuid GUID_SPLIT_IO = new NativeGuid { Data1 = 0xd837ca92, Data2 = 0x12b9, Data3 = 0x44a5, Data4 = new byte[] { 0xad, 0x6a, 0x3a, 0x65, 0xb3, 0x57, 0x8a, 0xa8 } };

        // {9a280ac0-c8e0-11d1-84e2-00c04fb998a2}
        public static NativeGuid GUID_TCP_IP = new NativeGuid { Data1 = 0x9a280ac0, Data2 = 0xc8e0, Data3 = 0x11d1, Data4 = new byte[] { 0x84, 0xe2, 0x00, 0xc0, 0x4f, 0xb9, 0x98, 0xa2 } };

        // {3d6fa8d1-fe05-11d0-9dda-00c04fd7ba7c}
        public static NativeGuid GUID_THREAD = new NativeGuid { Data1 = 0x3d6fa8d1, Data2 = 0xfe05, Data3 = 0x11d0, Data4 = new byte[] { 0x9d, 0xda, 0x00, 0xc0, 0x4f, 0xd7, 0xba, 0x7c } };

        // {bf3a50c5-a9c9-4988-a005-2df0b7c80f80}
        public static NativeGuid GUID_UDP_IP = new NativeGuid { Data1 = 0xbf3a50c5, Data2 = 0xa9c9, Data3 = 0x4988, Data4 = new byte[] { 0xa0, 0x05, 0x2d, 0xf0, 0xb7, 0xc8, 0x0f, 0x80 } };
    }
}
