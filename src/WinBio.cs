/*
 * Declares the native WinBio, user32 and kernel32 functions Program calls, along with the
 * constants and structure layouts marshalled across them. WinBio calls return an int status that
 * Program compares with Ok, MoreData and Canceled. The arrays returned by the enumerate calls are
 * walked with Marshal.PtrToStructure, stepping by each struct's SizeOf, and then released with
 * WinBioFree.
 */
using System;
using System.Runtime.InteropServices;

namespace PBFingerBridge
{
    // Windows Biometric Framework P/Invoke declarations.
    public static class WinBio
    {
        /// <summary>
        /// Fingerprint factor; Setup also writes it as the database's BiometricType.
        /// </summary>
        public const uint FactorFingerprint = 8;
        /// <summary>
        /// Passed to WinBioOpenSession together with DbId, so the session works against the private
        /// database instead of the system pool.
        /// </summary>
        public const uint PoolPrivate = 2;
        /// <summary>
        /// Session flags given to every WinBioOpenSession call.
        /// </summary>
        public const uint FlagBasic = 65536;

        public const int Ok = 0;
        /// <summary>
        /// A non-zero success code that WinBioEnrollCapture returns while it needs more samples;
        /// Program counts it, like Ok, as a good capture.
        /// </summary>
        public const int MoreData = unchecked((int)0x00090001);
        /// <summary>
        /// Declared as uint, so callers compare it with unchecked((int)Canceled) against the int
        /// results.
        /// </summary>
        public const uint Canceled = 0x80098004;

        // ---------------------------------------------------------------
        // Struct layouts
        // ---------------------------------------------------------------
        [StructLayout(LayoutKind.Explicit, Size = 76)]
        public struct Identity
        {
            /// <summary>
            /// The explicit Size gives the out parameter the full native size; only Type and
            /// TemplateGuid are mapped. Program only sets or reads Type 2, the template GUID form.
            /// </summary>
            [FieldOffset(0)] public uint Type;
            /// <summary>
            /// Read after enroll and identify as the reported identity; set by RunDelete to pick
            /// the template to remove.
            /// </summary>
            [FieldOffset(4)] public Guid TemplateGuid;
        }

        /// <summary>
        /// Setup reads DatabaseId, DataFormat and Attributes. Pack 4 and the fixed 256-character
        /// strings decide SizeOf, which is the stride used to walk the native array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        public struct StorageSchema
        {
            public uint BiometricFactor;
            public Guid DatabaseId;
            public Guid DataFormat;
            public uint Attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string FilePath;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string ConnectionString;
        }

        /// <summary>
        /// Program uses UnitId, DeviceInstanceId and Description. The layout sets SizeOf, which
        /// EnumUnits uses to step through the array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        public struct UnitSchema
        {
            public uint UnitId;
            public uint PoolType;
            public uint BiometricFactor;
            public uint SensorSubType;
            public uint Capabilities;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DeviceInstanceId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Manufacturer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Model;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string SerialNumber;
            public uint FirmwareMajor;
            public uint FirmwareMinor;
        }

        /// <summary>
        /// The returned array must be released with WinBioFree once its entries have been copied.
        /// </summary>
        [DllImport("winbio.dll")]
        public static extern int WinBioEnumBiometricUnits(uint factor, out IntPtr units, out UIntPtr count);

        [DllImport("winbio.dll")]
        public static extern int WinBioEnumDatabases(uint factor, out IntPtr schemas, out UIntPtr count);

        [DllImport("winbio.dll")]
        public static extern int WinBioFree(IntPtr address);

        /// <summary>
        /// unitArray holds unitCount ids; Program passes exactly one.
        /// </summary>
        [DllImport("winbio.dll")]
        public static extern int WinBioOpenSession(uint factor, uint poolType, uint flags,
            uint[] unitArray,
            UIntPtr unitCount, ref Guid databaseId, out uint sessionHandle);

        [DllImport("winbio.dll")]
        public static extern int WinBioCloseSession(uint sessionHandle);

        [DllImport("winbio.dll")]
        public static extern int WinBioEnrollBegin(uint sessionHandle, byte subFactor, uint unitId);

        [DllImport("winbio.dll")]
        public static extern int WinBioEnrollCapture(uint sessionHandle, out uint rejectDetail);

        /// <summary>
        /// U1 marshals isNewTemplate as a single byte.
        /// </summary>
        [DllImport("winbio.dll")]
        public static extern int WinBioEnrollCommit(uint sessionHandle, out Identity identity, [MarshalAs(UnmanagedType.U1)] out bool isNewTemplate);

        [DllImport("winbio.dll")]
        public static extern int WinBioEnrollDiscard(uint sessionHandle);

        [DllImport("winbio.dll")]
        public static extern int WinBioIdentify(uint sessionHandle, out uint unitId, out Identity identity,
            out byte subFactor, out uint rejectDetail);

        [DllImport("winbio.dll")]
        public static extern int WinBioDeleteTemplate(uint sessionHandle, uint unitId,
            ref Identity identity, byte subFactor);

        [DllImport("winbio.dll")]
        public static extern int WinBioCancel(uint sessionHandle);

        /// <summary>
        /// Called at the start of enrollment; the unit stays locked until RunEnroll's finally
        /// unlocks it.
        /// </summary>
        [DllImport("winbio.dll")]
        public static extern int WinBioLockUnit(uint sessionHandle, uint unitId);

        /// <summary>
        /// Called when an enrollment ends, so the unit it locked is free for other biometric apps.
        /// </summary>
        [DllImport("winbio.dll")]
        public static extern int WinBioUnlockUnit(uint sessionHandle, uint unitId);

        // Take keyboard focus for a background console process.
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Returns the id of the window's thread and puts the process id in pid.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        /// <summary>
        /// Joins or separates the input queues of the two threads, depending on fAttach.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    }
}
