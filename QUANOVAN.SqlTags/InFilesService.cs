/*
 * Reads queued binary record files from a directory, one file at a time, and turns each record
 * into an InFileRecord. TrySelectNextFile scans for .dtmx files whose names parse as hexadecimal
 * ids, sorts them and makes the lowest id current. BeginRead opens that file, ReadNextRecord is
 * called until it returns false, and EndRead or RemoveFile closes it; RemoveFileFromQueue then
 * drops the id so the next one is chosen. Initialize must run after DirFullName is set and before
 * reading, because it allocates the unmanaged buffer that deserialization shares, which
 * OnDisposing frees. In dummy mode no file is opened and 1000 synthetic analog records are
 * produced instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using QUANOVAN.Eula.Util;

namespace QUANOVAN.SqlTags
{
    public class InFilesService : IOnDisposing
    {
        /// <summary>
        /// Each record starts with a 4-byte header: checksum, body size, record type and a spare
        /// byte.
        /// </summary>
        const int c_recordHeaderSize = 4;
        /// <summary>
        /// Upper bound for a record body; the unmanaged buffer, the body array and any accepted
        /// size are all limited to it.
        /// </summary>
        const int c_maxRecordSize = 100;

        /// <summary>
        /// Timestamp of the last synthetic record in dummy mode; each new record moves it on by 100
        /// ms.
        /// </summary>
        DateTime _tailDt;
        bool _isDummy;
        /// <summary>
        /// Time of the last directory scan; null forces a scan on the next TrySelectNextFile.
        /// </summary>
        DateTime? _dirQueryDt = null;
        IntPtr _buffer = IntPtr.Zero;
        int _directoryScanPeriodInSeconds = 5;
        BinaryReader _binReader = null;
        byte[] _headerArr = null;
        byte[] _recArr = null;

        readonly StructSerializationHelper<DTMX_STATUS> _statusHelper =
            new StructSerializationHelper<DTMX_STATUS>();
        readonly StructSerializationHelper<DTMX_ANALOG> _analogHelper =
             new StructSerializationHelper<DTMX_ANALOG>();
        readonly StructSerializationHelper<DTMX_ACCUM> _accumHelper =
            new StructSerializationHelper<DTMX_ACCUM>();

        readonly AppInfrastructureBase _infr;
        readonly ILogService _logService;
        /// <summary>
        /// Sorted ids from the last scan; the first element is the current file until
        /// RemoveFileFromQueue drops it.
        /// </summary>
        readonly List<UInt64> _fileIds = new List<UInt64>();
        UInt64 _fileId;
        string _fileName;
        string _fileFullName;
        /// <summary>
        /// Records produced since BeginRead; only dummy mode reads it, to stop at 1000 and to vary
        /// addresses.
        /// </summary>
        int _recordNum = -1;

        /// <summary>
        /// True between BeginRead and EndRead; while false, ReadNextRecord returns false and
        /// EndRead does nothing.
        /// </summary>
        bool _inReading = false;

        public InFilesService(AppInfrastructureBase infr)
        {
            _infr = infr;
            _logService = infr.LogService;
        }

        /// <summary>
        /// Must be called before BeginRead for dummy mode to take effect; tailDt is the starting
        /// point for synthetic timestamps.
        /// </summary>
        public void ConfigureAsDummy(DateTime tailDt)
        {
            _isDummy = true;
            _tailDt = tailDt;
        }

        /// <summary>
        /// DirFullName must already be set, because EnsureDirectory creates that directory here.
        /// </summary>
        public void Initialize()
        {
            _buffer = Marshal.AllocHGlobal(c_maxRecordSize);
            if (_buffer == IntPtr.Zero)
                throw new Exception("AllocHGlobal ERROR");

            _headerArr = new byte[c_recordHeaderSize];
            _recArr = new byte[c_maxRecordSize];

            EnsureDirectory();
        }

        public int DirectoryScanPeriodInSeconds
        {
            get
            {
                return _directoryScanPeriodInSeconds;
            }
            set
            {
                _directoryScanPeriodInSeconds = value;
            }
        }

        string mDirFullName;
        public string DirFullName
        {
            get => mDirFullName;
            set => mDirFullName = value;
        }

        public UInt64 FileId
        {
            get
            {
                return _fileId;
            }
        }

        /// <summary>
        /// Filename
        /// </summary>
        public string FileName
        {
            get
            {
                return _fileName;
            }
        }

        public string FileFullName
        {
            get
            {
                return _fileFullName;
            }
        }

        /// <summary>
        /// Создание каталога при необходимости
        /// </summary>
        public void EnsureDirectory()
        {
            string dirFullName = DirFullName;
            Directory.CreateDirectory(dirFullName);
        }

        /// <summary>
        /// The id is written as at least eight uppercase hex digits, so id 255 gives 000000FF.dtmx;
        /// ids above 0xFFFFFFFF give longer names, which TryParseFileName still reads back.
        /// </summary>
        public string GetFileName(UInt64 fileId)
        {
            return String.Format("{0}.dtmx",
                fileId.ToString("X8"));
        }

        public string GetFileFullName(UInt64 fileId)
        {
            // Joins directory and name with a backslash.
            return String.Format("{0}\\{1}",
                DirFullName,
                GetFileName(fileId));
        }

        /// <summary>
        /// Reads a name without extension as hexadecimal, so 000000FF gives 255. Empty names,
        /// non-hex names or values too large for 64 bits make Parse throw, giving false and fileId
        /// 0.
        /// </summary>
        static bool TryParseFileName(string fileName, out UInt64 fileId)
        {
            try
            {
                fileId = UInt64.Parse(fileName,
                    System.Globalization.NumberStyles.HexNumber);
                return true;
            }
            catch(Exception)
            {
                fileId = 0;
                return false;
            }
        }

        public void RemoveFile(UInt64 fileId)
        {
            string fullName = GetFileFullName(fileId);
            if (!File.Exists(fullName))
                return;

            File.Delete(fullName);
        }

        /// <summary>
        /// Rescans only when no scan has happened yet or at least DirectoryScanPeriodInSeconds have
        /// passed. Between scans it serves the cached list, so a file added meanwhile waits for the
        /// next scan.
        /// </summary>
        public bool TrySelectNextFile()
        {
            UInt64 fileId;
            if (!_dirQueryDt.HasValue || 
                DateTime.Now.Subtract(_dirQueryDt.Value).TotalSeconds >= _directoryScanPeriodInSeconds)
            {
                _dirQueryDt = DateTime.Now;
                // The list is rebuilt from scratch, so an id dropped by RemoveFileFromQueue whose
                // file is still on disk comes back after a rescan.
                _fileIds.Clear();
                string[] files = Directory.GetFiles(DirFullName,"*.dtmx",SearchOption.TopDirectoryOnly);
                if (files != null)
                {
                    foreach (string fileName in files)
                    {
                        string name = Path.GetFileNameWithoutExtension(fileName);
                        // .dtmx files whose names are not hexadecimal are ignored.
                        if (!TryParseFileName(name, out fileId))
                            continue;

                        _fileIds.Add(fileId);
                    }

                    // Ascending sort puts the lowest id first.
                    if (_fileIds.Count > 0)
                        _fileIds.Sort();
                }
            }

            if (_fileIds.Count == 0)
                return false;

            // The current file is the head of the list, so calling again without
            // RemoveFileFromQueue selects the same file.
            SetCurrentFile(_fileIds[0]);

            return true;
        }

        /// <summary>
        /// Advances the queue; does nothing on an empty list.
        /// </summary>
        public void RemoveFileFromQueue()
        {
            if (_fileIds.Count == 0)
                return;

            _fileIds.RemoveAt(0);
        }

        void SetCurrentFile(UInt64 fileId)
        {
            _fileId = fileId;
            _fileName = GetFileName(fileId);
            _fileFullName = GetFileFullName(fileId);
        }

        /// <summary>
        /// Closes the reader before deleting, so the current file is not still held open by this
        /// service. The id stays in the queue until RemoveFileFromQueue.
        /// </summary>
        public void RemoveFile()
        {
            EndRead();

            if (!File.Exists(_fileFullName))
                return;

            // delete current file
            File.Delete(_fileFullName);
        }

        /// <summary>
        /// Resets the record counter; in dummy mode no file is touched.
        /// </summary>
        public void BeginRead()
        {
            _inReading = true;
            _recordNum = 0;

            if (_isDummy)
                return;

            FileStream fs; 
            try
            {
                fs = File.OpenRead(_fileFullName);
            }
            catch (Exception)
            {
                // If opening fails, one more attempt is made after 100 ms; a second failure
                // propagates to the caller.
                Thread.Sleep(100);
                fs = File.OpenRead(_fileFullName);
            }
            
            _binReader = new BinaryReader(fs, new UTF8Encoding());

            _binReader.BaseStream.Position = 0;
        }

        /// <summary>
        /// Once reading has ended, further calls do nothing; otherwise the reader and its stream
        /// are closed and the reference cleared.
        /// </summary>
        public void EndRead()
        {
            if (!_inReading)
                return;

            _inReading = false;

            if (_isDummy)
                return;

            if (_binReader == null)
                return;

            _binReader.Close();
            _binReader = null;
        }

        /// <summary>
        /// Fills record with the next valid record and returns true. Returns false when not
        /// reading, at end of file, on a truncated header or body, or on a size of zero or above
        /// c_maxRecordSize. Records with a bad checksum, an unknown type or a failed
        /// deserialization are skipped and the loop reads on.
        /// </summary>
        public bool ReadNextRecord(InFileRecord record)
        {
            if (!_inReading)
                return false;

            if (_isDummy)
            {
                // Dummy mode yields records 0 to 999 and then ends.
                if (_recordNum == 1000)
                    return false;

                FillDummyRecord(record);
                _recordNum++;
                return true;
            }

            while (true)
            {
                Array.Clear(_headerArr, 0, c_recordHeaderSize);
                int chk = _binReader.Read(_headerArr, 0, c_recordHeaderSize);
                if (chk != c_recordHeaderSize)
                    return false;

                byte chks = _headerArr[0];
                byte recSize = _headerArr[1];
                InFileRecordType recType = (InFileRecordType)_headerArr[2];
                byte spare = _headerArr[3];

                // recSize is a byte, so this only rejects zero.
                if (recSize <= 0)
                    return false;

                if (recSize > _recArr.Length)
                    return false;

                Array.Clear(_recArr, 0, recSize);
                chk = _binReader.Read(_recArr, 0, recSize);
                if (chk != recSize)
                    return false;

                // The checksum is the byte sum of size, type, spare and every body byte, wrapping
                // modulo 256. Example: size 3, type 2, spare 0 and body 10 20 30 give 3+2+0+60 =
                // 65, which must equal header byte 0.
                byte sum = 0;
                sum += recSize;
                sum += (byte)recType;
                sum += spare;
                for (int i = 0; i < recSize; i++)
                    sum += _recArr[i];

                if (sum != chks)
                {
                    _logService.Write(MessageType.Error, OutputType.ConsoleOnly, "Запись забракована (chks). ");
                    continue;
                }

                switch (recType)
                {
                    case InFileRecordType.Status:
                        {
                            DTMX_STATUS status;
                            if (!_statusHelper.Deserialize(_recArr, recSize,
                                out status, _buffer))
                            {
                                // break leaves only the switch, so the while loop goes on to the
                                // next record.
                                break;
                            }

                            FillRecord(record, status);
                            return true;
                        }
                    case InFileRecordType.Analog:
                        {
                            DTMX_ANALOG analog;
                            if (!_analogHelper.Deserialize(_recArr, recSize,
                                out analog, _buffer))
                            {
                                break;
                            }

                            FillRecord(record, analog);
                            return true;
                        }
                    case InFileRecordType.Accum:
                        {
                            DTMX_ACCUM accum;
                            if (!_accumHelper.Deserialize(_recArr, recSize,
                                out accum, _buffer))
                            {
                                break;
                            }

                            FillRecord(record, accum);
                            return true;
                        }
                    default:
                        break;
                }

            }
        }

        /// <summary>
        /// tma packs the address: the low 16 bits are Point, the next 8 RTU and the top 8 Ch, while
        /// TmAddress keeps the whole value. For example, 0x01020003 gives Point 3, RTU 2 and Ch 1.
        /// flags is split into its low and high 16 bits, and Dt and FixDt are the UnixDateTime
        /// conversions of ut_tm and ut_fix plus ms_tm and ms_fix milliseconds.
        /// </summary>
        public static void FillRecord(InFileRecord record, DTMX_STATUS source)
        {
            record.RecordType = InFileRecordType.Status;
            record.Dt = UnixDateTime.ToDateTime(source.ut_tm).AddMilliseconds(source.ms_tm);
            record.FixDt = UnixDateTime.ToDateTime(source.ut_fix).AddMilliseconds(source.ms_fix);
            UInt32 tma = source.tma;
            record.TmAddress = tma;
            record.Point = (UInt16)(tma & 0xFFFF); tma >>= 16;
            record.RTU = (byte)(tma & 0xFF); tma >>= 8;
            record.Ch = (byte)(tma & 0xFF);
            record.Flags = (UInt16)(source.flags & 0xFFFF);
            record.FlagsHi = (UInt16)(source.flags >> 16);
            record.TsValue = source.value;
            record.S2 = source.s2;
        }

        /// <summary>
        /// Same time, address and flag unpacking as the status overload; the value goes to TiValue
        /// and S2 is not set.
        /// </summary>
        public static void FillRecord(InFileRecord record, DTMX_ANALOG source)
        {
            record.RecordType = InFileRecordType.Analog;
            record.Dt = UnixDateTime.ToDateTime(source.ut_tm).AddMilliseconds(source.ms_tm);
            record.FixDt = UnixDateTime.ToDateTime(source.ut_fix).AddMilliseconds(source.ms_fix);
            UInt32 tma = source.tma;
            record.TmAddress = tma;
            record.Point = (UInt16)(tma & 0xFFFF); tma >>= 16;
            record.RTU = (byte)(tma & 0xFF); tma >>= 8;
            record.Ch = (byte)(tma & 0xFF);
            record.Flags = (UInt16)(source.flags & 0xFFFF);
            record.FlagsHi = (UInt16)(source.flags >> 16);
            record.TiValue = source.value;
        }

        /// <summary>
        /// Same unpacking as the analog overload, but with RecordType Accum.
        /// </summary>
        public static void FillRecord(InFileRecord record, DTMX_ACCUM source)
        {
            record.RecordType = InFileRecordType.Accum;
            record.Dt = UnixDateTime.ToDateTime(source.ut_tm).AddMilliseconds(source.ms_tm);
            record.FixDt = UnixDateTime.ToDateTime(source.ut_fix).AddMilliseconds(source.ms_fix);
            UInt32 tma = source.tma;
            record.TmAddress = tma;
            record.Point = (UInt16)(tma & 0xFFFF); tma >>= 16;
            record.RTU = (byte)(tma & 0xFF); tma >>= 8;
            record.Ch = (byte)(tma & 0xFF);
            record.Flags = (UInt16)(source.flags & 0xFFFF);
            record.FlagsHi = (UInt16)(source.flags >> 16);
            record.TiValue = source.value;
        }

        /// <summary>
        /// Frees the unmanaged buffer; resetting it to zero makes a second call do nothing.
        /// </summary>
        public void OnDisposing()
        {
            if (_buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_buffer);
                _buffer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Each call moves the timestamp on by 100 ms and fills an analog record with a random
        /// whole value from 0 to 32766. Addresses cycle with _recordNum: record 23 gives Ch 3, RTU
        /// 4 and Point 24.
        /// </summary>
        void FillDummyRecord(InFileRecord record)
        {
            _tailDt = _tailDt.AddMilliseconds(100);
            Random r = new Random();
            int v = r.Next(32767);
            float f = (float)v;
            
            record.RecordType = InFileRecordType.Analog;
            record.Dt = _tailDt;
            record.FixDt = _tailDt;
            record.Ch = (byte)(_recordNum % 5);
            record.RTU = (byte)((_recordNum % 20) + 1);
            record.Point = (UInt16)((_recordNum % 1000) + 1);
            record.TiValue = f;
        }
    }
}
