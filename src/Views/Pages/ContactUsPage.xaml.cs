/*
 * Runs a contact page that shows a sign-in prompt to signed-out users and an inquiry form to
 * signed-in ones, sends the form as an inquiry request, and then swaps in a receipt panel. The
 * constructor pulls the auth and inquiry services from the app's service provider. Auth change
 * events, the sign-in dialog and navigation to the page all refresh the view through
 * UpdateViewState. Submission checks the fields in order and stops at the first failure with a
 * banner and focus on that field. The submit button stays disabled while the request is awaited
 * and is restored whatever the outcome.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using SpeedMonitor.Services.UltimateAdmin;
using SpeedMonitor.Services.UltimateAdmin.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Views.Pages
{
    public partial class ContactUsPage : UserControl, IPageLifecycle
    {
        private readonly IAuthService _authService;
        private readonly IInquiryService _inquiryService;
        /// <summary>
        /// Logging is optional here, since GetService returns null when nothing is registered, so
        /// every log call goes through the null-conditional operator.
        /// </summary>
        private readonly ILogService? _log;
        /// <summary>
        /// Stays null until Initialize is called, and until then the dashboard button does nothing.
        /// </summary>
        private IMainWindowHost? _host;

        public ContactUsPage()
        {
            InitializeComponent();
            
            _authService = App.Services.GetRequiredService<IAuthService>();
            _inquiryService = App.Services.GetRequiredService<IInquiryService>();
            _log = App.Services.GetService<ILogService>();

            // The handler is subscribed in the constructor, so auth changes update the page even
            // while it is not the current page.
            _authService.AuthStateChanged += OnAuthStateChanged;
        }

        public void Initialize(IMainWindowHost host)
        {
            _host = host;
        }

        public void OnNavigatedTo()
        {
            // Auth state may have changed while the user was on another page, so the view is
            // refreshed on each arrival.
            UpdateViewState();
        }

        public void OnNavigatedFrom()
        {
        }

        private void OnAuthStateChanged(bool isAuthenticated)
        {
            // The event can be raised from any thread, so the update is queued onto the UI
            // dispatcher without blocking the code that raised it.
            Dispatcher.InvokeAsync(UpdateViewState);
        }

        private void UpdateViewState()
        {
            bool isLoggedIn = _authService.IsAuthenticated;
            // The two containers are always set to opposite visibilities, so exactly one of them
            // shows.
            LoggedOutContainer.Visibility = isLoggedIn ? Visibility.Collapsed : Visibility.Visible;
            LoggedInContainer.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;

            // Account labels are only filled for a signed-in user. When signed out, any older text
            // stays hidden inside the collapsed container.
            if (isLoggedIn)
            {
                var user = _authService.CurrentUser;
                TxtAccountName.Text = !string.IsNullOrWhiteSpace(user?.Name) ? user.Name : "Authorized Enterprise Contact";
                TxtAccountEmail.Text = !string.IsNullOrWhiteSpace(user?.Email) ? user.Email : "contact@organization.com";
            }
        }

        private void BtnPromptSignIn_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            var loginDialog = new LoginDialog();

            bool? result;
            // The main window shows the dialog with its blurred modal. Any other parent window
            // falls back to a plain owned ShowDialog.
            if (parentWindow is MainWindow mw)
            {
                result = mw.ShowModalWithBlur(loginDialog);
            }
            else
            {
                loginDialog.Owner = parentWindow;
                result = loginDialog.ShowDialog();
            }

            // IsAuthenticated is checked too, so a sign-in that did not return true from the
            // dialog still refreshes the view.
            if (result == true || _authService.IsAuthenticated)
            {
                UpdateViewState();
            }
        }

        private async void BtnSubmitInquiry_Click(object sender, RoutedEventArgs e)
        {
            // Any banner left from an earlier attempt is hidden first, so it does not linger after
            // a later success.
            BannerValidationError.Visibility = Visibility.Collapsed;

            // Form Validation
            string company = TxtCompanyName.Text?.Trim() ?? string.Empty;
            string phone = TxtPhoneNumber.Text?.Trim() ?? string.Empty;
            string subject = TxtInquirySubject.Text?.Trim() ?? string.Empty;
            string message = TxtInquiryMessage.Text?.Trim() ?? string.Empty;

            // The fixed text is used when nothing is selected or the selection is not a
            // ComboBoxItem.
            string category = (ComboInquiryCategory.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Enterprise Volume Licensing";
            string priorityRaw = (ComboInquiryPriority.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Normal (Standard)";

            // "Urgent" is tested before "High", so a label containing both words maps to "urgent".
            // Any label with neither word maps to "normal".
            string priority = priorityRaw.Contains("Urgent", StringComparison.OrdinalIgnoreCase) ? "urgent" :
                              priorityRaw.Contains("High", StringComparison.OrdinalIgnoreCase) ? "high" : "normal";

            if (string.IsNullOrWhiteSpace(company))
            {
                ShowValidationError("Please enter your company or organization name.");
                TxtCompanyName.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(subject))
            {
                ShowValidationError("Please enter an inquiry subject.");
                TxtInquirySubject.Focus();
                return;
            }

            // The length is measured after trimming, so "  hello  " counts 5 and fails, while
            // "hello world" counts 11 and passes.
            if (string.IsNullOrWhiteSpace(message) || message.Length < 10)
            {
                ShowValidationError("Please provide at least 10 characters describing your inquiry specifications.");
                TxtInquiryMessage.Focus();
                return;
            }

            var currentUser = _authService.CurrentUser;
            // With no user or blank fields, fixed placeholder values are used, so the request
            // always carries a non-empty name and email.
            string contactName = string.IsNullOrWhiteSpace(currentUser?.Name) ? "Enterprise Contact" : currentUser.Name;
            string contactEmail = string.IsNullOrWhiteSpace(currentUser?.Email) ? "inquiry@client.com" : currentUser.Email;

            // A blank phone becomes null, and the subject gets a category prefix: category
            // "Billing" and subject "Refund" become "[Billing] Refund".
            var request = new CreateInquiryRequest
            {
                Name = contactName,
                Email = contactEmail,
                Company = company,
                Phone = !string.IsNullOrWhiteSpace(phone) ? phone : null,
                // Build subject with category context
                Subject = $"[{category}] {subject}",
                Message = message,
                Priority = priority,
                Source = "application",
                ApplicationId = "speed-monitor"
            };

            // Disabling the button keeps a second click from sending a duplicate while the request
            // is pending.
            BtnSubmitInquiry.IsEnabled = false;
            TxtSubmitButton.Text = "Submitting Inquiry...";

            try
            {
                var response = await _inquiryService.SubmitInquiryAsync(request);
                // A null response counts as a failure, and the form stays visible so the user can
                // retry.
                if (response != null)
                {
                    // Populate Success View details
                    TxtSuccessReference.Text = response.InquiryNumber;
                    TxtSuccessCompany.Text = company;
                    TxtSuccessSubject.Text = subject;
                    TxtSuccessContact.Text = $"{contactName} ({contactEmail})";
                    // Resets the label in case it was left at "Copied!" from an earlier receipt.
                    TxtCopyButtonLabel.Text = "Copy ID";

                    PanelInquiryForm.Visibility = Visibility.Collapsed;
                    PanelInquirySuccess.Visibility = Visibility.Visible;

                    _log?.Info($"Enterprise inquiry submitted with verified receipt {response.InquiryNumber}", "ContactUsPage");
                }
                else
                {
                    ShowValidationError("Unable to submit inquiry to the server. Please check your network connection and try again.");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and its message is shown in the banner, while the form
                // keeps its input.
                _log?.Error($"Inquiry submission error: {ex.Message}", ex, "ContactUsPage");
                ShowValidationError($"Submission encountered a problem: {ex.Message}. Please try again.");
            }
            finally
            {
                // This runs on success, null response and exception alike, so the button is never
                // left disabled.
                BtnSubmitInquiry.IsEnabled = true;
                TxtSubmitButton.Text = "Submit Commercial Inquiry";
            }
        }

        private void ShowValidationError(string msg)
        {
            TxtValidationMessage.Text = msg;
            BannerValidationError.Visibility = Visibility.Visible;
        }

        private void BtnClearForm_Click(object sender, RoutedEventArgs e)
        {
            TxtCompanyName.Text = string.Empty;
            TxtPhoneNumber.Text = string.Empty;
            TxtInquirySubject.Text = string.Empty;
            TxtInquiryMessage.Text = string.Empty;
            ComboInquiryCategory.SelectedIndex = 0;
            ComboInquiryPriority.SelectedIndex = 0;
            BannerValidationError.Visibility = Visibility.Collapsed;
        }

        private void BtnCopyReference_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard. The empty
                // catch keeps the click from failing, and the label then stays unchanged.
                Clipboard.SetText(TxtSuccessReference.Text);
                TxtCopyButtonLabel.Text = "Copied!";
                // The wait runs on the thread pool and is not awaited. After 2 seconds the label
                // is set back to "Copy ID" through the dispatcher, because controls may only be
                // touched on the UI thread.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    Dispatcher.Invoke(() => TxtCopyButtonLabel.Text = "Copy ID");
                });
            }
            catch { }
        }

        private void BtnSubmitAnother_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the clear handler, so a new inquiry starts from empty fields and the first
            // combo items.
            BtnClearForm_Click(sender, e);
            PanelInquirySuccess.Visibility = Visibility.Collapsed;
            PanelInquiryForm.Visibility = Visibility.Visible;
        }

        private void BtnBackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            _host?.NavigateToDashboard();
        }
    }
}
