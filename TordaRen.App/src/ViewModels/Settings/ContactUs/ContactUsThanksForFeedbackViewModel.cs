/*
 * Drives the thank-you screen shown after contact-us feedback. The screen value given to the
 * constructor picks the text keys for the title, the description and the follow-up button. The two
 * commands either navigate to the profile overview or send a go-back message for the contact-us
 * flow.
 */
using TordaRen.App.Messages.ContactUs;
using TordaRen.App.Services;
using TordaRen.Contract.Entities.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Core.Extensions;

namespace TordaRen.App.ViewModels.Settings.ContactUs;

public sealed partial class ContactUsThanksForFeedbackViewModel : ObservableObject
{
	private readonly INavigationService _navigationService;
	private readonly IMessenger         _messenger;

	public ContactUsThanksForFeedbackViewModel(
		ContactUsScreen screen,
		INavigationService navigationService,
		IMessenger messenger)
	{
		_navigationService = navigationService;
		_messenger = messenger;

		// Any screen other than NewFeatureThanks gets the report-a-problem texts, so new
		// screen values fall into that branch too.
		ThanksKey = screen is ContactUsScreen.NewFeatureThanks
			? "contact_us_result_suggest_feature_title"
			: "contact_us_result_report_problem_title";

		DescriptionKey = screen is ContactUsScreen.NewFeatureThanks
			? "contact_us_result_suggest_feature_description"
			: "contact_us_result_report_problem_description";

		SendMoreKey = screen is ContactUsScreen.NewFeatureThanks
			? "send_more_feedback"
			: "report_another_issue";
	}

	/// <summary>
	/// These are fixed at construction. A screen change needs a new instance.
	/// </summary>
	public string ThanksKey { get; }

	public string DescriptionKey { get; }

	public string SendMoreKey { get; }

	[RelayCommand]
	private void NavigateToProfile()
	{
		// This leaves the contact-us flow entirely rather than stepping back within it.
		_navigationService.NavigateTo(GeneralScreens.ProfileOverview);
	}

	[RelayCommand]
	private void AnotherFeedback()
	{
		// This only posts the message, from a background thread. Whatever receives
		// ContactUsGoBackMessage performs the actual navigation.
		_messenger.SendOnBackgroundThread(new ContactUsGoBackMessage());
	}
}
