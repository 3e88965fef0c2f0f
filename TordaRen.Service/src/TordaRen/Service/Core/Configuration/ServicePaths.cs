namespace TordaRen.Service.Core.Configuration;

public static class ServicePaths
{
    /// <summary>
    /// Shared by every user, so settings and logs here belong to the machine rather than one
    /// account.
    /// </summary>
    public static readonly string DataDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CytaBex");
    public static readonly string LogsDirectoryPath = Path.Combine(DataDirectoryPath, "service-logs");
}
