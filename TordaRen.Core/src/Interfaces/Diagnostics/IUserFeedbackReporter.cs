/*
 * Captures user feedback: its type, an email and free-text comments.
 */
using TordaRen.Contract.Enums;

namespace TordaRen.Core.Interfaces.Diagnostics;

public interface IUserFeedbackReporter
{
    void Capture(FeedbackType feedbackType, string email, string comments);
}
