/*
 * Loads one input file per successful TryExecute into the TI and TS targets, keeping a load stage
 * in the Settings row so an interrupted load can be finished or undone on the next run. A pass
 * first settles any stage left by a previous run and then selects the next file. It registers the
 * Begin stage, streams every record to the targets, marks SqlLoaded, removes the file and clears
 * the stage. Rows are tagged with a 32-bit id derived from the file id, and RollbackLoad deletes
 * by that id. LoaderDomain mirrors each stage written to the database.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace QUANOVAN.SqlTags
{
    public class LoaderTask : ITask, IDisposable
    {
        /// <summary>
        /// Maps the file id into 0..249, since Byte.MaxValue - 5 is 250; for example, 1003 gives 3.
        /// </summary>
        static byte GetTrid(UInt64 fileId)
        {
            //Вообще 255, но защита от 87 - спорный вопрос
            return (Byte)(fileId % ((UInt64)(Byte.MaxValue - 5)));
        }

        /// <summary>
        /// Keeps the low 32 bits in the default unchecked context, so 4294967297 becomes 1. Rows
        /// are stored and rolled back by this value.
        /// </summary>
        static Int32 GetShortFileId(UInt64 fileId)
        {
            return (Int32)fileId;
        }

        readonly InFileRecord _inFileRecord = new InFileRecord();
        readonly AppInfrastructureBase _infr;
        readonly ILogService _logService;
        readonly LoaderDomain _loaderDomain;
        readonly DataProcess _dataProcess;
        readonly DataProcessSettings _processSettings;
        readonly InFilesService _inFilesService;
        readonly ISqlConnection _connection;

        /// <summary>
        /// Running minimum and maximum of Dt and FixDt over the current file's records, seeded from
        /// its first record.
        /// </summary>
        DateTime _fileDtMin;
        DateTime _fileDtMax;
        DateTime _fileFixDtMin;
        DateTime _fileFixDtMax;
        Int32 _shortFileId;


        /// <summary>
        /// Services are taken from the static Instance at construction, so AppInfrastructureBase
        /// must already exist. Settings and the connection come from the owning DataProcess.
        /// </summary>
        public LoaderTask(LoaderDomain loaderDomain, DataProcess dataProcess)
        {
            _infr = AppInfrastructureBase.Instance;
            _logService = _infr.LogService;
            _loaderDomain = loaderDomain;
            _dataProcess = dataProcess;
            _processSettings = dataProcess.Settings;
            _connection = dataProcess.Connection;
            _inFilesService = _infr.InFilesService;
        }

        public Boolean TryExecute(ref Boolean isBreak)
        {
            if (_loaderDomain.LoadingFileId != null)  //Требуется завершение передчи
            {
                var fileId = _loaderDomain.LoadingFileId.Value;
                // A Begin stage with recorded rows is undone by deleting that file's rows. A
                // SqlLoaded stage has complete rows, so only the file removal and the stage reset
                // remain. Any other stage matches no case, including Null when the in-memory id is
                // 0 after RegisterFileStageAsNull.
                switch (_loaderDomain.LoadingFileStage)
                {
                    case LoadingFileStage.Begin:  //Transfer agent was broken during file export
                        {
                            if (_loaderDomain.LoadingFileDtMin == null)  //No rows for this file
                            {
                                RegisterFileStageAsNull();
                            }
                            else
                            {
                                RollbackLoad(GetShortFileId(fileId));
                            }
                        }
                        break;
                    case LoadingFileStage.SqlLoaded:  //Transfer agent was broken after transfer is done, but before method Release did not call
                        {
                            _inFilesService.RemoveFile(fileId);
                            RegisterFileStageAsNull();
                        }
                        break;
                }
            }
            // After recovery the stage must be Null; anything else ends the pass with an exception
            // before a new file is touched.
            if (_loaderDomain.LoadingFileStage != LoadingFileStage.Null)
                throw new Exception("Error");

            // A non-positive bulk size turns loading off, and the pass reports no work.
            if (_processSettings.BulkRowCount <= 0)
                return false;

            if (!_inFilesService.TrySelectNextFile())  //Не переводит файл из очереди в закрепленный состояние
                return false;

            _shortFileId = GetShortFileId(_inFilesService.FileId);

            // Both targets start a copy before the file is read, and both are ended only in
            // EndLoad.
            _infr.LoaderTargetTi.BeginCopy();
            _infr.LoaderTargetTs.BeginCopy();

            try
            {
                _inFilesService.BeginRead();

                // An empty file returns false without any stage being registered; the finally
                // still ends the read.
                if (!BeginLoad())
                    return false;

                _logService.WriteEmptyLineToConsole(true);
                _logService.Write(MessageType.Information, OutputType.ConsoleAndFile, string.Format("File {0} DateMin = {1}", _inFilesService.FileName, _fileDtMin), null, true);
                try
                {
                    // The record read by BeginLoad, or at the end of the previous iteration, is
                    // taken first and then the next is read. Every record, the first included, is
                    // taken exactly once, and the loop stops when ReadNextRecord reports none.
                    while (true)
                    {
                        TakeFileRecord();

                        if (!_inFilesService.ReadNextRecord(_inFileRecord))
                        {
                            break;
                        }

                    }
                    EndLoad();
                }
                catch (Exception)
                {
                    // Deletes any rows already written for this file and resets the stage before
                    // rethrowing, so the next run starts clean. Once the file is registered as
                    // loaded its rows stay, and the next run finishes the file's removal.
                    if (_loaderDomain.LoadingFileStage != LoadingFileStage.SqlLoaded)
                        RollbackLoad(_shortFileId);
                    throw;
                }

            }
            finally
            {
                _inFilesService.EndRead();
            }
            // isBreak is set only after a file has been fully loaded.
            isBreak = true;
            return true;
        }


        /// <summary>
        /// Reads the first record to seed the four bounds, then writes the Begin stage before any
        /// row reaches the targets, so a failure from here on leaves a stage that RollbackLoad can
        /// act on.
        /// </summary>
        Boolean BeginLoad()
        {
            if (!_inFilesService.ReadNextRecord(_inFileRecord))
                return false;

            _fileDtMin = _inFileRecord.Dt;
            _fileDtMax = _inFileRecord.Dt;
            _fileFixDtMin = _inFileRecord.FixDt;
            _fileFixDtMax = _inFileRecord.FixDt;

            RegisterFileStageAsBegin();

            return true;
        }

        /// <summary>
        /// EndCopy on both targets comes before the SqlLoaded stage is written. A failure after
        /// RegisterFileStageAsLoaded is finished by the SqlLoaded case at the top of the next
        /// TryExecute.
        /// </summary>
        void EndLoad()
        {
            _infr.LoaderTargetTi.EndCopy();
            _infr.LoaderTargetTs.EndCopy();

            RegisterFileStageAsLoaded();

            _inFilesService.RemoveFile();
            RegisterFileStageAsNull();
        }

        /// <summary>
        /// Bounds are updated before the type check, so records that are dropped still widen the
        /// date range. These include TI records whose value is NaN and records of any other type.
        /// </summary>
        void TakeFileRecord()
        {
            //выборка съема информации для границ
            if (_fileDtMin > _inFileRecord.Dt)
                _fileDtMin = _inFileRecord.Dt;
            if (_fileDtMax < _inFileRecord.Dt)
                _fileDtMax = _inFileRecord.Dt;

            if (_fileFixDtMin > _inFileRecord.FixDt)
                _fileFixDtMin = _inFileRecord.FixDt;
            if (_fileFixDtMax < _inFileRecord.FixDt)
                _fileFixDtMax = _inFileRecord.FixDt;


            switch (_inFileRecord.RecordType)
            {
                case InFileRecordType.Status:
                    _infr.LoaderTargetTs.AddRow(_shortFileId, _inFileRecord);
                    break;
                case InFileRecordType.Analog:
                case InFileRecordType.Accum:
                    if (Single.IsNaN(_inFileRecord.TiValue))
                        return;
                    _infr.LoaderTargetTi.AddRow(_shortFileId, _inFileRecord);
                    break;
            }
        }

        void RollbackLoad(Int32 fileId)
        {
            _logService.Write(MessageType.Warning, OutputType.ConsoleAndFile, String.Format("Rollback of uncommitted transaction is started, FileId={0}", fileId), null, false, 2);
            SqlParameter sqlParameter;
            String cmdText = "DELETE dbo.TagsTS WHERE fileId=@fileId";
            SqlCommand cmd = new SqlCommand(cmdText, _connection.Connection);
            cmd.CommandTimeout = _infr.AppSettings.CommandTimeoutInSec;
            sqlParameter = cmd.Parameters.Add("@fileId", SqlDbType.Int);
            sqlParameter.Value = fileId;
            var delRows = cmd.ExecuteNonQuery();
            _logService.Write(MessageType.Information, OutputType.ConsoleAndFile, string.Format("[TagsTS] deleted {0} rows", delRows), null, false, 1);

            cmdText = " DELETE dbo.TagsTI WHERE fileId=@fileId";
            cmd.CommandText = cmdText;
            delRows = cmd.ExecuteNonQuery();
            _logService.Write(MessageType.Information, OutputType.ConsoleAndFile, string.Format("[TagsTI] deleted {0} rows", delRows), null, false, 1);

            RegisterFileStageAsNull();
            _logService.Write(MessageType.Information, OutputType.ConsoleAndFile, String.Format("Rollback of uncommitted transaction is done, FileId={0}", fileId), null, true);
        }

        /// <summary>
        /// Resets the load stage in the database and then in memory. LoadedBorder1 and
        /// LoadedBorder2 are left untouched, so they carry over from file to file. The in-memory id
        /// is set to 0, not null.
        /// </summary>
        void RegisterFileStageAsNull()
        {
            String cmdText = "UPDATE dbo.Settings SET LoadingFileID=null, LoadingFileStage=null, LoadingFileDtMin=null, LoadingFileDtMax=null";
            var cmd = new SqlCommand(cmdText, _connection.Connection);
            cmd.ExecuteNonQuery();

            _loaderDomain.LoadingFileId = 0;
            _loaderDomain.LoadingFileStage = LoadingFileStage.Null;
            _loaderDomain.LoadingFileDtMin = null;
            _loaderDomain.LoadingFileDtMax = null;
        }

        /// <summary>
        /// The file id is written into the SQL text as a number, and only DtMin is passed as a
        /// parameter. LoaderDomain changes only after the UPDATE succeeds.
        /// </summary>
        void RegisterFileStageAsBegin()
        {
            String cmdText = "UPDATE dbo.Settings SET LoadingFileID=" + _inFilesService.FileId + ", LoadingFileStage=" + (Int16)LoadingFileStage.Begin + ", LoadingFileDtMin=@dtmin, LoadingFileDtMax=null";
            var cmd = new SqlCommand(cmdText, _connection.Connection);
            SqlParameter p1;

            p1 = cmd.Parameters.Add("@dtmin", SqlDbType.DateTime);
            p1.Value = _fileDtMin;

            cmd.ExecuteNonQuery();

            _loaderDomain.LoadingFileId = _inFilesService.FileId;
            _loaderDomain.LoadingFileStage = LoadingFileStage.Begin;
            _loaderDomain.LoadingFileDtMin = _fileDtMin;
            _loaderDomain.LoadingFileDtMax = null;
        }

        /// <summary>
        /// Pulls each FixDt bound inward by the configured lag, then widens it with the stored
        /// borders, keeping the earlier border1 and the later border2. For example, a 60 s lag with
        /// FixDt from 10:00:00 to 11:00:00 gives 10:01:00 and 10:59:00. A stored border1 of
        /// 09:00:00 is earlier, so it is kept; a stored border2 of 10:30:00 is earlier than
        /// 10:59:00, so it is replaced.
        /// </summary>
        void RegisterFileStageAsLoaded()
        {
            int fileBorderLagInSec = _infr.AppSettings.FileBorderLagInSec;
            DateTime border1 = _fileFixDtMin.AddSeconds(fileBorderLagInSec);
            DateTime border2 = _fileFixDtMax.AddSeconds(-fileBorderLagInSec);

            if (_loaderDomain.LoadedBorder1 != null && _loaderDomain.LoadedBorder1 < border1)
                border1 = (DateTime)_loaderDomain.LoadedBorder1;
            if (_loaderDomain.LoadedBorder2 != null && _loaderDomain.LoadedBorder2 > border2)
                border2 = (DateTime)_loaderDomain.LoadedBorder2;

            String updCommand = "UPDATE dbo.Settings SET LoadingFileID=" + _inFilesService.FileId + ", LoadingFileStage=" + (Int16)LoadingFileStage.SqlLoaded + ", LoadingFileDtMin=@dtmin, LoadingFileDtMax=@dtmax, LoadedBorder1=@border1, LoadedBorder2=@border2";
            SqlCommand cmd = new SqlCommand(updCommand, _connection.Connection);

            SqlParameter p1;
            p1 = cmd.Parameters.Add("@dtmin", SqlDbType.DateTime);
            p1.Value = _fileDtMin;

            p1 = cmd.Parameters.Add("@dtmax", SqlDbType.DateTime);
            p1.Value = _fileDtMax;

            p1 = cmd.Parameters.Add("@border1", SqlDbType.DateTime);
            p1.Value = border1;

            p1 = cmd.Parameters.Add("@border2", SqlDbType.DateTime);
            p1.Value = border2;

            cmd.ExecuteNonQuery();

            _loaderDomain.LoadingFileStage = LoadingFileStage.SqlLoaded;
            _loaderDomain.LoadingFileDtMin = _fileDtMin;
            _loaderDomain.LoadingFileDtMax = _fileDtMax;
            _loaderDomain.LoadedBorder1 = border1;
            _loaderDomain.LoadedBorder2 = border2;

            // The file leaves the queue only once the SqlLoaded stage is stored; the file itself
            // is removed in EndLoad.
            _inFilesService.RemoveFileFromQueue();
        }


        public void Dispose()
        {
        }
    } //class LoaderTask
}
