/*
 * Hosts the contact-us flow as one swapped child view model, driven by messages and a back
 * command. Screen states come from the state helper, and the current state plus back and forward
 * stacks of them form the history. Navigation requests and the back command move states between
 * the stacks and resolve a new view model for each state shown. A logout or a reset request
 * empties the stacks and the current state.
 */
using TordaRen.App.Messages.ContactUs;
using TordaRen.App.Services;
using TordaRen.App.Services.Navigation;
using Autofac;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Messages;
using System.Diagnostics.CodeAnalysis;
using TordaRen.App.ViewModels.Base;

namespace TordaRen.App.ViewModels.Settings.ContactUs;

public sealed partial class ContactUsNavigationViewModel(INavigationService navigationService,
    ContactUsNavigationStateHelper viewStateHelper)
    : SingleItemHostViewModelBase, 
        IRecipient<UserAuthStateChangedMessage>,
        IRecipient<ContactUsNavigationMessage>, 
        IRecipient<ContactUsGoBackMessage>
{
    private readonly INavigationService _navigationService = navigationService;
    
    private readonly ContactUsNavigationStateHelper _stateHelper = viewStateHelper;
    
    private readonly Stack<ContactUsNavigationStateHelper.SingleScreenNavigationState> _navigateBackStack = new();
    
    private readonly Stack<ContactUsNavigationStateHelper.SingleScreenNavigationState> _navigateForwardStack = new();
    
    private ContactUsNavigationStateHelper.SingleScreenNavigationState? _currentNavigationState;

    [ObservableProperty]
    public partial string NavigationTitleKey { get; private set; }

    protected override void OnActivated()
    {
        // Only a host with no current state starts at SelectAction, so reactivating it keeps the
        // last screen.
        if (_currentNavigationState is null)
        {   
            var state = _stateHelper.GetState(ContactUsScreen.SelectAction);
            NavigateTo(state);
        }
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        // Logins are ignored; a logout clears history so the next activation begins at
        // SelectAction, and leaves contact-us only when this host is showing.
        if (message.IsLoggedIn) 
            return;
        
        ClearNavigationState();

        if (IsActive)
            _navigationService.NavigateTo(GeneralScreens.ProfileOverview);
    }

    public void Receive(ContactUsNavigationMessage message)
    {
        // The clear runs at once on the receiving thread, while the navigation is posted; because
        // the current state is then null, NavigateTo pushes nothing and the new screen starts with
        // empty history.
        if (message.ResetHistory)
            ClearNavigationState();
        
        // Always handle navigation logic within the UI thread context.
        UiThreadDispatcher.Post(() =>
        {
            var state = _stateHelper.GetState(message.Screen);
            NavigateTo(state);
        });
    }

    public void Receive(ContactUsGoBackMessage message)
    {
        GoBack();
    }

    [RelayCommand]
    private void GoBack()
    {
        // With back entries, the current state moves onto the forward stack and the top back entry
        // is shown; otherwise the user leaves for the profile overview.
        if (_navigateBackStack.Count > 0)
        {   
            NavigateThroughStacks(_navigateForwardStack, _navigateBackStack);
            return;
        }
        
        // In the case of no better Go Back option.
        _navigationService.NavigateTo(GeneralScreens.ProfileOverview);
    }
    
    private void NavigateTo(ContactUsNavigationStateHelper.SingleScreenNavigationState state)
    {
        // The containment checks keep the current state from being pushed twice when it already
        // sits on a stack.
        if (_currentNavigationState != null &&
            !_navigateBackStack.Contains(_currentNavigationState) && 
            !_navigateForwardStack.Contains(_currentNavigationState))
        {
            _navigateBackStack.Push(_currentNavigationState);
        }

        if (_currentNavigationState != null && 
            _navigateForwardStack.Contains(_currentNavigationState))
        {
            NavigateThroughStacks(_navigateBackStack, _navigateForwardStack);
            return;
        }

        SetNavigationState(state);
        // Example: after going back from ReportProblem to SelectAction, opening AccountDeletion
        // (depth 2) pops ReportProblem (depth 2) from the forward stack.
        while (_navigateForwardStack.Count != 0 && 
               _navigateForwardStack.Peek().NavigationDepth >= _currentNavigationState.NavigationDepth)
        {
            _navigateForwardStack.Pop();
        }
        
        // A fresh view model is resolved on every show, going back included, so screens do not
        // keep their earlier state.
        ObservableObject vm = _currentNavigationState.ResolveViewModel();
        SetItem(vm);
    }

    private void NavigateThroughStacks(
        Stack<ContactUsNavigationStateHelper.SingleScreenNavigationState> stackToPush,
        Stack<ContactUsNavigationStateHelper.SingleScreenNavigationState> stackToPop)
    {
        // Pop throws on an empty stack, so callers must ensure stackToPop has an entry: GoBack
        // checks the count, and NavigateTo calls this only when the forward stack contains the
        // current state.
        stackToPush.Push(_currentNavigationState);
        var previousState = stackToPop.Pop();
        
        ObservableObject vm = previousState.ResolveViewModel();
        SetItem(vm);
        SetNavigationState(previousState);
    }

    [MemberNotNull(nameof(_currentNavigationState))]
    private void SetNavigationState(ContactUsNavigationStateHelper.SingleScreenNavigationState navigationState)
    {
        _currentNavigationState = navigationState;
        // Exposing the title key as an observable property lets the view update its header on each
        // move.
        NavigationTitleKey = navigationState.NavigationTitleKey;
    }
    
    /// <summary>
    /// Enables the user to start again, when logging out and navigating back in.
    /// </summary>
    private void ClearNavigationState()
    {
        _navigateBackStack.Clear();
        _navigateForwardStack.Clear();
        _currentNavigationState = null;
    }
}
