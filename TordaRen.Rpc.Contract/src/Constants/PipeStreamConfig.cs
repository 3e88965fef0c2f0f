using System;
using System.IO.Pipes;

namespace TordaRen.Rpc.Contract.Constants;

public class PipeStreamConfig
{
    // number of public pipe stream servers a service runs in parallel
    // starting up additional concurrent servers only improves startup times (if old one is occupied with sending a client the stopping signal)
    // more concurrent IPC listeners => flexible response to new clients to redirect them operational server instances 
    public const int ServerTaskCount = 6;

    /// <summary>
    /// Asymmetric pipe stream buffer sizes.
    /// IN: Always sufficient, client requests & server convene are serialized dictionary types. Not huge amount.
    /// NOTE: If an ack / withheld sendback is required, this needs to grow significantly!
    /// 
    /// OUT: Only required to be sufficient for serialization of WindowsCredentialDto!
    /// It's just the response to a query for (<see cref="main.Provider.CredentialProvider.WindowsCredentialDto"/>).
    /// It's short-lived.
    /// </summary>
    public const int InBufferSize = 256; // exactly as required to being able to process a message (serialized dictionary)
    public const int OutBufferSize = 256; // don't skimp, better handle more credentials for the same message

    /// <summary>
    /// Used by both client and server for operation ack.
    /// </summary>
    public const string ACKMessage = "ack";

    /// <summary>
    /// Numer of client task simultaneously trying to connect to server
    /// </summary>
    public const int ClientTaskCount = 2;

    /// <summary>
    /// How often per task shall we retry to connect (within timeoutConnectRetryPublicPipes)?
    /// Re-writes => retry attempts => trial & error establishing connection. Pipe not yet ready(exist)= quick throw.
    /// <see cref="PipeClient.TryEstablishAdaptively"/>
    /// </summary>
    public const int ClientLoopCount = 32;

    /// <summary>
    /// How often a client is going to re-request a service when it throws some pipe failure exception
    /// Into max total time of <see cref="ServerPublicTimeoutConnect"/>.
    /// </summary>
    public const int ClientWriteRequestRetryCount = 2;

    public const int MaxServerInstancesPrivate = 1;

    public const string LocalMachineServerName = ".";

    public const int PublicKeyLength = 64;

    public const int PrivateNameByteLength = sizeof(long) * 4;

    public const int PipeConnectedSetSizeDesired = ServerTaskCount;
    public const int PipeConnectedSetSizeMax = 18;
    public const int PrivatePipeMultiplier = 2; // both, incoming & outgoing are open for each client, at the same time, simultaniously

    public static readonly TimeSpan UntrustTimeout = TimeSpan.FromSeconds(3);

    /*
     * Configurable timeout timings
     * NOTE: Sensitive values on performance, careful changes with full cross-check at fixed hardware
     */
    public static readonly TimeSpan
        PipeDiscoveryTimeout = TimeSpan.FromMilliseconds(1000),
        ServerPublicTimeoutConnect = TimeSpan.FromSeconds(30),
        ServerPublicTimeoutConnectVariation = TimeSpan.FromSeconds(3),

        ServerMirrorTimeoutConnect = TimeSpan.FromMilliseconds(512), // needs to catch all connect requests immediatly. Also called if first loopWait is over, in case of counter-part server was faster and alread instantiated its private stream, which will get destroyed during cleanup then

        ServerPrivateTimeoutRead = TimeSpan.FromMilliseconds(32),

        ClientConnectLoopPause = TimeSpan.FromMilliseconds(6),
        ClientPublicTimeoutConnect = TimeSpan.FromMilliseconds(512),
        ClientPrivateTimeoutRead = TimeSpan.FromMilliseconds(128),

        PublicTimeoutRead = TimeSpan.FromMilliseconds(128), // low priority, but all its data is derived from pipe metadata, very quickly

        ServerAcceptBackoffDelay = TimeSpan.FromMilliseconds(512), // pause after a failed accept, so a failing pipe does not spin

        ServerInfoDataAbsoluteExpiration = TimeSpan.FromSeconds(20), // retrieve service information or stop trying to connect
        PipeConnectedTimeToLiveAboveDesired = TimeSpan.FromSeconds(45),
        PipeConnectedTimeToLiveAboveMax = TimeSpan.FromSeconds(5);

    // Initial value for the first failure, grows on each failure via ExpiringBag
    public static readonly TimeSpan UntrustTimeoutInitial = TimeSpan.FromMilliseconds(200);

    // How much it grows, per repeated attempt
    public static readonly TimeSpan UntrustTimeoutIncrement = TimeSpan.FromMilliseconds(100);

    // Hard ceiling
    public static readonly TimeSpan UntrustTimeoutMax = TimeSpan.FromSeconds(3);

    /// <summary>
    /// This kind of delay applies in sum for all server phases such as:
    /// - sequential client request, all have to complete for thread & memory free, and wait for next client 
    /// - sequential pending client cleanup, like MirrorConnect actions before re-use of paired pipe instance
    /// - sequencial collect of foreign client processes - necessary to stop when last client terminated as to not idle infinetly & waste resources & threads
    /// </summary>
    public static readonly TimeSpan ServerExecuteWaitForStopLoopWait = TimeSpan.FromMilliseconds(512);
}
