/*
 * Builds the service's data folder under the machine-wide application data directory, with its
 * service log folder nested inside it.
 */
using System;
using System.IO;

namespace TordaRen.Service;

public static class ServicePaths
{
    public static readonly string DataDirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CytaBex");

    public static readonly string LogsDirectoryPath = Path.Combine(
        DataDirectoryPath,
        "service-logs");
}
