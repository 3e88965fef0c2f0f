/*
 * Groups the fixed strings of the error log into four nested classes: Phase names, Field keys,
 * Event names and Trigger values. Non-empty values are lowercase snake_case literals whose string
 * type fits IVpnPhaseContext.BeginPhase and the event names and field-dictionary keys of
 * IErrorLogWriter. Being const, each value is copied into compiled callers, so changing one needs
 * every consuming assembly rebuilt.
 */
namespace TordaRen.Core.Interfaces.Diagnostics;

public static class ErrorLogConstants
{
    /// <summary>
    /// Phase names are strings fit for IVpnPhaseContext.BeginPhase. The value "connect" here equals
    /// Trigger.Connect, so a logged value alone does not tell which group it came from.
    /// </summary>
    public static class Phase
    {
        public const string None = "";
        public const string Connect = "connect";
        public const string Datacenter = "datacenter";
        public const string AsWalk = "as_walk";
        public const string MyIp = "my_ip";
        public const string State = "state";
    }

    /// <summary>
    /// Keys for field dictionaries of the kind IErrorLogWriter.Log and Report take. Several come in
    /// index and total pairs, such as ServerIndex with ServerTotal, DcIndex with DcTotal and
    /// Attempt with AttemptTotal. ServerTotal ("server_total") and ServersTotal ("servers_total")
    /// are distinct keys that differ by one letter.
    /// </summary>
    public static class Field
    {
        public const string Message = "message";
        public const string Error = "error";
        public const string Ip = "ip";
        public const string Status = "status";
        public const string Next = "next";
        public const string Host = "host";
        public const string TargetCode = "target_code";
        public const string ServerIndex = "server_index";
        public const string ServerTotal = "server_total";
        public const string DcIndex = "dc_index";
        public const string DcTotal = "dc_total";
        public const string Attempt = "attempt";
        public const string AttemptTotal = "attempt_total";
        public const string ErrorCode = "error_code";
        public const string Reason = "reason";
        public const string BaseUrl = "base_url";
        public const string TargetCity = "target_city";
        public const string TargetCountry = "target_country";
        public const string Trigger = "trigger";
        public const string Fastest = "fastest";
        public const string HasInternet = "has_internet";
        public const string Severity = "severity";
        public const string Candidates = "candidates";
        public const string Url = "url";
        public const string CityCode = "city_code";
        public const string ServersTotal = "servers_total";
        public const string Servers = "servers";
        public const string Domain = "domain";
    }

    /// <summary>
    /// Event names. The dc_ and as_ prefixes line up with the DcIndex fields and the AsWalk phase,
    /// while the rest cover requests, tunnel status, state refresh, disconnect and failures.
    /// </summary>
    public static class Event
    {
        public const string ConnectRequested = "connect_requested";
        public const string WalkStarted = "walk_started";
        public const string DcAttempt = "dc_attempt";
        public const string DcFailed = "dc_failed";
        public const string DcUnreachable = "dc_unreachable";
        public const string AsWalkStarted = "as_walk_started";
        public const string AsTry = "as_try";
        public const string AsTimeout = "as_timeout";
        public const string AsConnected = "as_connected";
        public const string AsUnreachable = "as_unreachable";
        public const string TunnelStatus = "tunnel_status";
        public const string MyipRequest = "myip_request";
        public const string StateRefresh = "state_refresh";
        public const string ConnectionFailed = "connection_failed";
        public const string UnhandledException = "unhandled_exception";
        public const string Disconnect = "disconnect";
        public const string PauseFailed = "pause_failed";
        public const string ResumeFailed = "resume_failed";
    }

    /// <summary>
    /// Trigger values, whose names mirror the GetConnectInfo, Reconnect and Switch calls of
    /// IWebVpnSessionService.
    /// </summary>
    public static class Trigger
    {
        public const string Connect = "connect";
        public const string Reconnect = "reconnect";
        public const string Switch = "switch";
    }
}
