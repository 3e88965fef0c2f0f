/*
 * Lets any caller request application shutdown by raising ApplicationShutdownRequested; with no
 * subscribers the call does nothing.
 */
using System;
using TordaRen.Core.Interfaces.Application;

namespace TordaRen.Infrastructure.Services.Application;

public class ApplicationLifeManager : IApplicationLifeManager
{
    public event EventHandler<EventArgs>? ApplicationShutdownRequested;

    public void ShutdownApp()
    {
        ApplicationShutdownRequested?.Invoke(this, EventArgs.Empty);
    }
}
