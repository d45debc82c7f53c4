/*
 * Declares shared enums and four structs with a fixed byte layout: a header plus Status, Analog
 * and Accum bodies. Sequential layout with Pack = 1 places fields back to back with no padding, so
 * each struct's size is the plain sum of its field sizes. The other enums name record types,
 * option bits, loading stages, log message and output kinds, host kinds and time units.
 */
using System;
using System.Runtime.InteropServices;

namespace QUANOVAN.SqlTags
{
    /// <summary>
    /// Unknown is 0, so a default value reads as Unknown.
    /// </summary>
    public enum InFileRecordType
    {
        Unknown = 0,
        Status = 1,
        Analog = 2,
        Accum = 3,
    }

    /// <summary>
    /// Values are bits that combine; for example, Flags | UnreliableAsException is 1 + 4 = 5, and
    /// None means no bit is set.
    /// </summary>
    [Flags]
    public enum TargetOptions
    {
        None = 0,
        Flags = 1,
        FlagsHi = 2,
        UnreliableAsException = 4,
    }

    /// <summary>
    /// Four one-byte fields give a header of exactly 4 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DTMX_RH
    {
        // Контрольная сумма
        public byte chks;
        // Длина записи
        public byte len;
        // Тип записи
        public byte rtype;
        // Флаги
        public byte rflg;
    }

    /// <summary>
    /// The size is 4+4+2+4+2+4+1+2 = 23 bytes; value is one byte here, while the other two bodies
    /// use a float.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DTMX_STATUS
    {
        // ТМА записи
        public uint tma;
        // UT получения
        public uint ut_fix;
        // миллисекунды получения
        public ushort ms_fix;
        // UT измерения
        public uint ut_tm;
        // миллисекунды изменения
        public ushort ms_tm;
        // флаги
        public uint flags;
        // значение
        public byte value;
        public ushort s2;
    };

    /// <summary>
    /// Fields sum to 4+4+2+4+2+4+4 = 24 bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DTMX_ANALOG
    {
        // ТМА записи
        public uint tma;
        // UT получения
        public uint ut_fix;
        // миллисекунды получения
        public ushort ms_fix;

        // UT измерения
        public uint ut_tm;
        // миллисекунды измерения
        public ushort ms_tm;
        // флаги
        public uint flags;
        // значение
        public float value;
    };

    /// <summary>
    /// The field types and order match DTMX_ANALOG, so both structs share the same 24-byte layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DTMX_ACCUM
    {
        // ТМА записи
        public uint tma;
        // UT получения
        public uint ut_fix;
        // миллисекунды получения
        public ushort ms_fix;
        // UT измерения
        public uint ut_tm;
        // миллисекунды измерения
        public ushort ms_tm;
        // флаги
        public uint flags;
        // значение
        public float value;
    };

    /// <summary>
    /// Null is 0, so a default value reads as Null.
    /// </summary>
    public enum LoadingFileStage
    {
        Null = 0,
        Begin = 1,
        SqlLoaded = 2,
    };

    public enum MessageType
    {
        Information,
        Error,
        Warning
    }

    /// <summary>
    /// With no explicit values, these run from 0 to 3 in declared order, so Default is the zero
    /// value.
    /// </summary>
    public enum OutputType
    {
        Default,
        ConsoleOnly,
        ConsoleAndFile,
        ToFileOnly
    }

    public enum AppType
    {
        UiApp,
        ConsoleApp,
        TmsTask
    }

    /// <summary>
    /// Unknown is the zero default; Sec through Month take 1 to 5 in declared order.
    /// </summary>
    public enum TimeUnit
    {
        Unknown = 0,
        Sec = 1,
        Min = 2,
        Hour = 3,
        Day = 4,
        Month = 5
    }
}
