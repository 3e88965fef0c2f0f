/*
 * Two feedback kinds; BugReport is zero and so the default.
 */
namespace TordaRen.Contract.Enums;

public enum FeedbackType
{
    BugReport,
    FeatureRequest
}
