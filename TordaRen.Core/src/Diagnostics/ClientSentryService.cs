/*
 * Adds client-side context to the Sentry hub scope and sends user feedback, on top of the crash
 * reporting inherited from SentryServiceBase. After initialization it tags the scope with the
 * current update channel, and tags it again whenever a SettingChangedMessage names that setting. A
 * test-user status message sets or clears the scope user's email. Feedback goes out only while the
 * hub is enabled, and is linked to the hub's last event when there is one.
 */
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Enums;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.State;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Sentry;

namespace TordaRen.Core.Diagnostics;

public sealed class ClientSentryService : SentryServiceBase,
    IAfterInit,
    IUserFeedbackReporter,
    IRecipient<SettingChangedMessage>,
    IRecipient<UserTestStatusChangedMessage>
{
    private readonly IAppSettings _appSettings;
    private readonly IVolatileStateHolder _volatileStateHolder;
    private readonly IHub _hub;

    public ClientSentryService(
        IHub hub,
        Func<bool> isCrashReportingAllowed,
        ILogger<ClientSentryService> logger,
        IAppSettings appSettings,
        IVolatileStateHolder volatileStateHolder,
        IErrorLogWriter errorLogWriter)
        : base(hub, isCrashReportingAllowed, logger, errorLogWriter)
    {
        _appSettings = appSettings;
        _volatileStateHolder = volatileStateHolder;
        _hub = hub;
    }

    public Task OnAfterInit()
    {
        SetUpdateChannelTag(_appSettings.UpdateChannel);
        return Task.CompletedTask;
    }

    public void Capture(FeedbackType type, string email, string comments)
    {
        if (!_hub.IsEnabled)
        {
            return;
        }

        var associatedEventId = _hub.LastEventId;
        // The message is the feedback type in brackets, a newline, then the comments, with null
        // comments sent as empty text. The email is passed for both the contact and name
        // arguments. An empty last event id becomes null, so the feedback is not linked to any
        // event.
        _hub.CaptureFeedback(
            $"[{type}]{Environment.NewLine}{comments ?? string.Empty}",
            email,
            email,
            associatedEventId:
            associatedEventId == SentryId.Empty ?
            null :
            associatedEventId);
    }

    public void Receive(SettingChangedMessage message)
    {
        if (message.SettingName == nameof(IAppSettings.UpdateChannel))
        {
            SetUpdateChannelTag(_appSettings.UpdateChannel);
        }
    }

    public void Receive(UserTestStatusChangedMessage message)
    {
        if (message.IsTestUser)
        {
            // The state holder is passed as the lambda's state argument, so the static lambda
            // copies its Email onto the scope user without capturing anything.
            _hub.ConfigureScope(
                static (scope, h) => scope.User.Email = h.Email,
                _volatileStateHolder);
        }
        else
        {
            _hub.ConfigureScope(
                static scope => scope.User.Email = null);
        }
    }

    private void SetUpdateChannelTag(UpdateChannel channel) => _hub
        .ConfigureScope(static (scope, ch) =>
        {
            // The tag value is the enum's text in lowercase, so the tag does not depend on how the
            // members are cased.
            scope.SetTag("Channel", $"{ch}".ToLowerInvariant());
        }, channel);
}
