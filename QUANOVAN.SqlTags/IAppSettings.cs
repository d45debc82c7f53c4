/*
 * Read-only application settings: debug mode, editor and process names, pipe server names,
 * connection string, bulk row count, timing and scan periods, input file path, dummy-file switch
 * and automatic truncation options.
 */
namespace QUANOVAN.SqlTags
{
    public interface IAppSettings
    {
        bool DebugMode { get; }
        string TextEditor { get; }
        string XmlEditor { get; }
        string ProcessName { get; }
        string TmcServerName { get; }
        string TmcPipeName { get; }

        string ConnectionString { get; }
        int BulkRowCount { get; }
        int MainCycleSleepInMs { get; }
        int FileBorderLagInSec { get; }
        string InFilesPath { get; }
        bool IsDummyFiles { get; }
        int CommandTimeoutInSec { get; }
        int DirectoryScanPeriodInSeconds { get; }

        bool IsDbAutoTruncate { get; }
        byte TruncateStartHour { get; }
        /// <summary>
        /// Two separate truncation depths in whole days, one per named target.
        /// </summary>
        int TruncateTsDepthInDays { get; }
        int TruncateTiDepthInDays { get; }
    }
}
