using System.Diagnostics;
using Autofac;
using CommunityToolkit.Mvvm.ComponentModel;
using TordaRen.Contract.Entities.Navigation;

namespace TordaRen.App.ViewModels.Settings.ContactUs;

/// <summary>
/// Maps each contact screen to one state, built once per helper. The navigation view model finds
/// states in its stacks by equality, so these instances must stay fixed.
/// </summary>
public sealed class ContactUsNavigationStateHelper
{
    private readonly Dictionary<ContactUsScreen, SingleScreenNavigationState> _viewStates;

    public ContactUsNavigationStateHelper(IComponentContext container)
    {
        // Resolve is passed as a delegate, so view models are resolved each time a screen is
        // shown, not here. The two thanks screens share one view model type, which learns its
        // screen through a TypedParameter; their titles are the same.
        _viewStates = new Dictionary<ContactUsScreen, SingleScreenNavigationState>()
        {
            {
                ContactUsScreen.Homepage, 
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsHomepageViewModel>, 
                    GetNavigationDepth(ContactUsScreen.Homepage),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsPageTitle)
            },
            {
                ContactUsScreen.CreateTicket, 
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsFeedbackSubmissionViewModel>, 
                    GetNavigationDepth(ContactUsScreen.CreateTicket),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsCreateMessagePageTitle)
            },
            {
                ContactUsScreen.ViewSolutions, 
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsViewOptionsViewModel>, 
                    GetNavigationDepth(ContactUsScreen.ViewSolutions),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsViewSolutionsPageTitle)
            },
            {
                ContactUsScreen.WhereToFindId, 
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsWhereToFindIdViewModel>, 
                    GetNavigationDepth(ContactUsScreen.WhereToFindId),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsWhereToFindIdPageTitle)
            },
            {
                ContactUsScreen.DeletionConfirmed, 
                new SingleScreenNavigationState(
                    container.Resolve<ContactUsDeletionConfirmedViewModel>,
                    GetNavigationDepth(ContactUsScreen.DeletionConfirmed),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsDeletingAccountPageTitle)
            },
            {
                ContactUsScreen.ThanksForFeedback,
                new SingleScreenNavigationState(
                    () => container.Resolve<ContactUsThanksForFeedbackViewModel>(TypedParameter.From(ContactUsScreen.ThanksForFeedback)), 
                    GetNavigationDepth(ContactUsScreen.ThanksForFeedback),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsThanks)
            },
            {
                ContactUsScreen.ThanksANewTicket,
                new SingleScreenNavigationState(
                    () => container.Resolve<ContactUsThanksForFeedbackViewModel>(TypedParameter.From(ContactUsScreen.ThanksANewTicket)), 
                    GetNavigationDepth(ContactUsScreen.ThanksANewTicket),
                    TordaRen.UI.Shared.Resources.Localization.Translations.ContactUsThanks)
            }
        };
    }

    /// <summary>
    /// A screen without an entry throws KeyNotFoundException.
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
        // Depth decides forward-history pruning: reaching depth 2 drops forward entries of depth 2
        // or 3. A screen missing here throws during construction.
        return screen switch
        {
            ContactUsScreen.Homepage => 1,
            ContactUsScreen.ViewSolutions => 2,
            ContactUsScreen.CreateTicket => 2,
            ContactUsScreen.WhereToFindId => 2,
            ContactUsScreen.ThanksForFeedback => 3,
            ContactUsScreen.ThanksANewTicket => 3,
            ContactUsScreen.DeletionConfirmed => 3,
            _ => throw new UnreachableException(),
        };
    }

    /// <summary>
    /// ResolveViewModel runs on every arrival, including back and forward steps. As a record, it
    /// compares by value.
    /// </summary>
    public sealed record SingleScreenNavigationState(
        Func<ObservableObject> ResolveViewModel,
        int NavigationDepth,
        string NavigationTitleKey);
}
