// Stand-in for the DeviceId.Windows / DeviceId.Windows.Wmi packages (not served here): the members this
// project calls. OnWindows runs its callback only on Windows; the components read WMI properties.
using System.Management;
using DeviceId.Components;

namespace DeviceId
{
    public sealed class WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder)
    {
        public WindowsDeviceIdBuilder AddProcessorId() => AddWmi("ProcessorId", "Win32_Processor", "ProcessorId");

        public WindowsDeviceIdBuilder AddMotherboardSerialNumber() => AddWmi("MotherboardSerialNumber", "Win32_BaseBoard", "SerialNumber");

        private WindowsDeviceIdBuilder AddWmi(string name, string className, string property)
        {
            baseBuilder.AddComponent(name, new DeviceIdComponent(QueryWmi(className, property)));
            return this;
        }

        private static string QueryWmi(string className, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
                return string.Join(",", searcher.Get().Cast<ManagementBaseObject>().Select(o => o[property]?.ToString()).Where(v => v is not null));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    public static class WindowsDeviceIdBuilderExtensions
    {
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilder)
        {
            if (OperatingSystem.IsWindows())
            {
                windowsBuilder(new WindowsDeviceIdBuilder(builder));
            }

            return builder;
        }
    }
}
