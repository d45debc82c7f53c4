using System;

namespace QUANOVAN.SqlTags
{
    /// <summary>
    /// One decoded .dtmx record. The object is reused from record to record, so a field that a
    /// record type does not fill keeps the value of an earlier record.
    /// </summary>
    public class InFileRecord
    {
        public InFileRecordType RecordType { get; set; }
        public DateTime Dt { get; set; }
        public DateTime FixDt { get; set; }
        public UInt32 TmAddress { get; set; }
        public byte Ch { get; set; }
        public byte RTU { get; set; }
        public UInt16 Point { get; set; }
        public UInt16 Flags { get; set; }
        public UInt16 FlagsHi { get; set; }
        public byte TsValue { get; set; }
        public UInt16 S2 { get; set; }
        public float TiValue { get; set; }

        public override string ToString()
        {
            string value = RecordType == InFileRecordType.Status
                ? string.Format("Value={0} S2={1}", TsValue, S2)
                : string.Format("Value={0}", TiValue);
            return string.Format("{0} Dt={1:yyyy-MM-dd HH:mm:ss.fff} FixDt={2:yyyy-MM-dd HH:mm:ss.fff} Ch={3} RTU={4} Point={5} Flags=0x{6:X4} FlagsHi=0x{7:X4} {8}",
                RecordType, Dt, FixDt, Ch, RTU, Point, Flags, FlagsHi, value);
        }
    }
}
