namespace QUANOVAN.SqlTags
{
    /// <summary>
    /// The application's infrastructure: settings, services and the data processes.
    /// </summary>
    public interface IAppInfrastructure
    {
        IAppSettings AppSettings { get; }
        ILogService LogService { get; }
    }
}
