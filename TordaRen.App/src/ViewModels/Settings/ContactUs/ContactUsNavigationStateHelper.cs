/*
 * Maps each contact-us screen to a navigation state made of a delegate that resolves its view
 * model from the Autofac container, a depth number and a title key. The host view model looks
 * states up by screen and uses the depths to prune its forward history.
 */
using System.Diagnostics;
using Autofac;
using CommunityToolkit.Mvvm.ComponentModel;
using TordaRen.Contract.Entities.Navigation;

namespace TordaRen.App.ViewModels.Settings.ContactUs;

public sealed class ContactUsNavigationStateHelper
{
    /// <summary>
    /// Holds one entry per screen and is written only in the constructor, so the host keeps these
    /// same instances on its stacks.
    /// </summary>
    private readonly Dictionary<ContactUsScreen, SingleScreenNavigationState> _viewStates;

    public ContactUsNavigationStateHelper(IComponentContext container)
    {
        // Resolve is passed as a delegate, so view models are resolved each time a screen is
        // shown, not here. The two thanks screens share one view model type, which learns its
        // screen through a TypedParameter; their titles are the same, as are the two form screens'.
        _viewStates = new Dictionary<ContactUsScreen, SingleScreenNavigationState>()
        {
            {
                ContactUsScreen.SelectAction,
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsActionSelectionViewModel>,
                    GetNavigationDepth(ContactUsScreen.SelectAction),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsPageTitle)
            },
            {
                ContactUsScreen.ReportProblem,
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsReportingFormViewModel>,
                    GetNavigationDepth(ContactUsScreen.ReportProblem),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsCreateMessagePageTitle)
            },
            {
                ContactUsScreen.SuggestANewFeature,
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsSuggestNewFeatureViewModel>,
                    GetNavigationDepth(ContactUsScreen.SuggestANewFeature),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsCreateMessagePageTitle)
            },
            {
                ContactUsScreen.AccountDeletion,
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsAccountDeletionViewModel>,
                    GetNavigationDepth(ContactUsScreen.AccountDeletion),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsDeletingAccountPageTitle)
            },
            {
                ContactUsScreen.DeletionConfirmed,
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsDeletionConfirmedViewModel>,
                    GetNavigationDepth(ContactUsScreen.DeletionConfirmed),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsDeletingAccountPageTitle)
            },
            {
                ContactUsScreen.BugReportThanks,
                new SingleScreenNavigationState(
                    () => container.Resolve<ContactUsThanksForFeedbackViewModel>(TypedParameter.From(ContactUsScreen.BugReportThanks)),
                    GetNavigationDepth(ContactUsScreen.BugReportThanks),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsThanks)
            },
            {
                ContactUsScreen.NewFeatureThanks,
                new SingleScreenNavigationState(
                    () => container.Resolve<ContactUsThanksForFeedbackViewModel>(TypedParameter.From(ContactUsScreen.NewFeatureThanks)),
                    GetNavigationDepth(ContactUsScreen.NewFeatureThanks),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsThanks)
            }
        };
    }

    /// <summary>
    /// Throws KeyNotFoundException for a screen with no entry; the seven screens built in the
    /// constructor each return the same instance on every call.
    /// </summary>
    public SingleScreenNavigationState GetState(ContactUsScreen screen)
    {
        return _viewStates[screen];
    }

    /// <summary>
    /// Defines arbitrary values to how deep a screen-level is.
    /// The homepage screen is at the top level and each sub-level is an increment.
    /// </summary>
    /// <param name="screen">The type of <see cref="ContactUsScreen"/>.</param>
    /// <returns>Arbitrary int.</returns>
    private static int GetNavigationDepth(ContactUsScreen screen)
    {
        // Depth rises with each step into the flow: SelectAction is 1, the three forms are 2 and
        // the three confirmation screens are 3. The host drops forward entries whose depth is
        // equal or greater, so going from SelectAction to AccountDeletion (2) discards a
        // ReportProblem (2) left on the forward stack. Any other value throws.
        return screen switch
        {
            ContactUsScreen.SelectAction => 1,
            ContactUsScreen.ReportProblem => 2,
            ContactUsScreen.SuggestANewFeature => 2,
            ContactUsScreen.AccountDeletion => 2,
            ContactUsScreen.BugReportThanks => 3,
            ContactUsScreen.NewFeatureThanks => 3,
            ContactUsScreen.DeletionConfirmed => 3,
            _ => throw new UnreachableException(),
        };
    }

    /// <summary>
    /// As a record it compares by value over its three members, which the host's Contains checks on
    /// its stacks depend on; ResolveViewModel creates a view model only when it is invoked.
    /// </summary>
    public sealed record SingleScreenNavigationState(
        Func<ObservableObject> ResolveViewModel,
        int NavigationDepth,
        string NavigationTitleKey);
}
