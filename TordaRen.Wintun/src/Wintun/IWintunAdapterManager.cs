using System;

namespace TordaRen.Wintun;

/// <summary>
/// Interface for managing the lifecycle of a <see cref="WintunAdapter"/>
/// across connection sessions.
/// </summary>
public interface IWintunAdapterManager
{
	/// <summary>
	/// Raised when the adapter has been explicitly invalidated, indicating
	/// that all cached state tied to the old adapter should be discarded.
	/// </summary>
	event EventHandler? Invalidated;

	/// <summary>
	/// Raised when a WinTun call with the held adapter has failed, suggesting
	/// that the held adapter has gone bad.
	/// </summary>
	event EventHandler? Failed;

	/// <summary>
	/// Returns the current <see cref="WintunAdapter"/>, creating a new one if
	/// none exists or the held one was invalidated. A retired (invalidated or
	/// closed) adapter is never returned.
	/// </summary>
	WintunAdapter EnsureAdapter();

	/// <summary>
	/// Invalidates the currently held adapter, causing the next
	/// <see cref="EnsureAdapter"/> call to create a new one. Subscribers of
	/// <see cref="Invalidated"/> will be notified.
	/// </summary>
	void Invalidate();

	/// <summary>
	/// Invalidates the currently held adapter and notifies subscribers of
	/// <see cref="Failed"/> that a WinTun call with the held adapter has
	/// failed, so they can retire the adapter handle.
	/// </summary>
	void NotifyOnFailed();
}
