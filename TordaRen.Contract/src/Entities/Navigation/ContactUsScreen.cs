/*
 * Seven screens numbered 0–6 in order; SelectAction is the default.
 */
namespace TordaRen.Contract.Entities.Navigation;

public enum ContactUsScreen
{
    SelectAction,
    ReportProblem,
    SuggestANewFeature,
    AccountDeletion,
    BugReportThanks,
    NewFeatureThanks,
    DeletionConfirmed
}
