/*
 * Runs sign-in as a WPF dialog: OAuth through IAuthService first, then, if the service reports no
 * phone number on file, a phone-entry step checked against the selected country's digit count. On
 * load it fetches the country list, ignoring failures, and starts Google sign-in at once. The
 * Microsoft and Apple buttons run the same flow with a different provider string. Panels for
 * provider choice, signing in and phone verification are swapped by visibility. Success sets
 * IsLoginSuccessful and DialogResult true and starts registration and sync without awaiting them;
 * cancel and close cancel the current token and return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using SpeedMonitor.Services.UltimateAdmin;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Views;

/// <summary>Sign-in dialog with OAuth providers and phone number completion.</summary>
public partial class LoginDialog : Window
{
    /// <summary>
    /// Resolved from App.Services in the constructor; GetRequiredService throws if a service is not
    /// registered.
    /// </summary>
    private readonly IAuthService _authService;
    private readonly IDataSyncService _dataSyncService;
    private readonly IInstallationService _installationService;
    /// <summary>
    /// Replaced on every login attempt, so the cancel and close buttons always cancel the most
    /// recent attempt.
    /// </summary>
    private CancellationTokenSource? _loginCts;
    /// <summary>
    /// Starts empty so the search and popup code works on an empty list before the service replies.
    /// </summary>
    private List<CountryDto> _allCountries = new();
    /// <summary>
    /// Stays null until SelectCountry runs; validation and submit return early while it is null.
    /// </summary>
    private CountryDto? _selectedCountry;

    /// <summary>
    /// Set to true only in CompleteSuccessfulLogin, next to DialogResult = true.
    /// </summary>
    public bool IsLoginSuccessful { get; private set; } = false;

    public LoginDialog()
    {
        InitializeComponent();
        _authService = App.Services.GetRequiredService<IAuthService>();
        _dataSyncService = App.Services.GetRequiredService<IDataSyncService>();
        _installationService = App.Services.GetRequiredService<IInstallationService>();

        // Theme failures are swallowed so the dialog still opens with its default look.
        try { SpeedMonitor.Helpers.ThemeManager.WriteTokens(this.Resources, SpeedMonitor.Helpers.ThemeManager.IsDarkTheme); } catch { }
        // Country loading and the automatic Google sign-in wait until the window is loaded.
        Loaded += LoginDialog_Loaded;
    }

    private async void LoginDialog_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // A failure here leaves the list empty; SwitchToPhoneVerificationViewAsync fetches it
            // again when it finds the list empty.
            _allCountries = await _authService.GetActiveCountriesAsync();
        }
        catch
        {
        }
        // Google sign-in starts without a click; BtnGoogle_Click retries it after a failure.
        await StartGoogleLoginAsync();
    }

    /// <summary>Retry Google sign-in.</summary>
    private async void BtnGoogle_Click(object sender, RoutedEventArgs e)
    {
        await StartGoogleLoginAsync();
    }

    /// <summary>Start Microsoft sign-in.</summary>
    private async void BtnMicrosoft_Click(object sender, RoutedEventArgs e)
    {
        await StartGenericOAuthAsync("microsoft");
    }

    /// <summary>Start Apple ID sign-in.</summary>
    private async void BtnApple_Click(object sender, RoutedEventArgs e)
    {
        await StartGenericOAuthAsync("apple");
    }

    private async Task StartGoogleLoginAsync()
    {
        // A fresh token source per attempt, so a cancel from an earlier attempt does not carry
        // over.
        _loginCts = new CancellationTokenSource();

        // Hide Provider Select and Phone Verification, Show Signing In
        ViewProviderSelect.Visibility = Visibility.Collapsed;
        ViewGoogleSigningIn.Visibility = Visibility.Visible;
        ViewPhoneVerification.Visibility = Visibility.Collapsed;
        BtnCloseDialog.Visibility = Visibility.Visible;
        TxtGoogleStatus.Text = "Waiting for Google authorization...";

        try
        {
            // A false result with no cancellation sends the user back to provider choice with a
            // notice; after a cancel, no notice is shown.
            bool success = await _authService.LoginWithOAuthAsync("google", _loginCts.Token);
            if (success)
            {
                await HandlePostAuthAsync();
            }
            else if (!_loginCts.IsCancellationRequested)
            {
                // Timeout or error
                ShowProviderSelectView("Authentication could not be completed. Please try again.");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the dialog with a false result instead of returning to provider
            // choice.
            DialogResult = false;
            Close();
        }
        catch (Exception ex)
        {
            ShowProviderSelectView($"Sign-in error: {ex.Message}");
        }
    }

    private async Task StartGenericOAuthAsync(string provider)
    {
        _loginCts = new CancellationTokenSource();

        ViewProviderSelect.Visibility = Visibility.Collapsed;
        ViewGoogleSigningIn.Visibility = Visibility.Visible;
        // Capitalises only the first letter of the provider string, for example "microsoft"
        // becomes "Connecting with Microsoft...".
        TxtGoogleStatus.Text = $"Connecting with {char.ToUpper(provider[0]) + provider.Substring(1)}...";

        try
        {
            bool success = await _authService.LoginWithOAuthAsync(provider, _loginCts.Token);
            if (success)
            {
                await HandlePostAuthAsync();
            }
            else if (!_loginCts.IsCancellationRequested)
            {
                ShowProviderSelectView("Authentication failed. Please try again.");
            }
        }
        catch (OperationCanceledException)
        {
            DialogResult = false;
            Close();
        }
        catch (Exception ex)
        {
            ShowProviderSelectView($"Sign-in error: {ex.Message}");
        }
    }

    private void BtnCancelGoogle_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling lets the pending LoginWithOAuthAsync call observe the token.
        _loginCts?.Cancel();
        DialogResult = false;
        Close();
    }

    private void ShowProviderSelectView(string? message = null)
    {
        ViewGoogleSigningIn.Visibility = Visibility.Collapsed;
        ViewPhoneVerification.Visibility = Visibility.Collapsed;
        ViewProviderSelect.Visibility = Visibility.Visible;
        BtnCloseDialog.Visibility = Visibility.Visible;

        if (!string.IsNullOrEmpty(message))
        {
            // The notice appears only when a non-empty message is passed; otherwise the view
            // changes without a prompt.
            MessageBox.Show(message, "Sign In Notice", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async Task HandlePostAuthAsync()
    {
        // NeedsPhone is read after OAuth succeeds and chooses between finishing now and asking for
        // a phone number.
        if (_authService.NeedsPhone)
        {
            await SwitchToPhoneVerificationViewAsync();
        }
        else
        {
            CompleteSuccessfulLogin();
        }
    }

    private async Task SwitchToPhoneVerificationViewAsync()
    {
        ViewProviderSelect.Visibility = Visibility.Collapsed;
        ViewGoogleSigningIn.Visibility = Visibility.Collapsed;
        ViewPhoneVerification.Visibility = Visibility.Visible;
        // The close button is hidden in this step, so it cannot be used to cancel during phone
        // entry.
        BtnCloseDialog.Visibility = Visibility.Collapsed;

        // Populate country list dropdown
        if (_allCountries == null || _allCountries.Count == 0)
        {
            // If this second fetch throws, the exception reaches the caller's catch and the user
            // returns to provider choice with the error text.
            _allCountries = await _authService.GetActiveCountriesAsync();
        }
        ListCountries.ItemsSource = _allCountries;

        // Detect regional country
        string detectedIso = "IN";
        // Falls back to "IN" if the current region cannot be read; a US region gives "US", matched
        // to Shortname without regard to case.
        try
        {
            detectedIso = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
        catch { }

        var selected = _allCountries.FirstOrDefault(c => string.Equals(c.Shortname, detectedIso, StringComparison.OrdinalIgnoreCase));
        if (selected == null)
        {
            // With no region match, phone code 91 is tried, then the first entry; an empty list
            // leaves no country selected.
            selected = _allCountries.FirstOrDefault(c => c.Phonecode == 91) ?? _allCountries.FirstOrDefault();
        }

        if (selected != null)
        {
            SelectCountry(selected);
        }

        TxtPhoneInput.Focus();
    }

    private void SelectCountry(CountryDto country)
    {
        _selectedCountry = country;
        TxtSelectedCode.Text = $"{country.Shortname} (+{country.Phonecode})";

        // Load dynamic flag
        try
        {
            // Without a FlagUrl, the URL is built from the lowercased short name, for example "US"
            // gives .../w40/us.png; any load error is swallowed and the previous flag stays.
            string flagUrl = !string.IsNullOrEmpty(country.FlagUrl) ? country.FlagUrl : $"https://flagcdn.com/w40/{country.Shortname.ToLowerInvariant()}.png";
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(flagUrl, UriKind.Absolute);
            // OnLoad reads the image fully when loaded and caches it, so the stream is not held
            // open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            ImgSelectedFlag.Source = bitmap;
        }
        catch { }

        // A PhoneLength of zero or less counts as 10 digits; MaxLength stops typing past that
        // count.
        int len = country.PhoneLength > 0 ? country.PhoneLength : 10;
        TxtPhoneInput.MaxLength = len;
        TxtPhoneRequirement.Text = $"Required: exactly {len} digits";
        // Run again because a new country may need a different digit count from the text already
        // entered.
        ValidatePhoneInput();
    }

    /// <summary>Dropdown search toggle.</summary>
    private void BtnCountrySelector_Click(object sender, RoutedEventArgs e)
    {
        // Opening the popup clears the search and shows the full list again.
        PopupCountry.IsOpen = !PopupCountry.IsOpen;
        if (PopupCountry.IsOpen)
        {
            TxtCountrySearch.Text = "";
            ListCountries.ItemsSource = _allCountries;
            TxtCountrySearch.Focus();
        }
    }

    /// <summary>Real-time search filter.</summary>
    private void TxtCountrySearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Matches name, short name or phone code as substrings; "in" matches short name IN and any
        // name containing "in", and "44" matches phone code 44.
        string query = TxtCountrySearch.Text.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(query))
        {
            ListCountries.ItemsSource = _allCountries;
        }
        else
        {
            ListCountries.ItemsSource = _allCountries.Where(c =>
                c.Name.ToLowerInvariant().Contains(query) ||
                c.Shortname.ToLowerInvariant().Contains(query) ||
                c.Phonecode.ToString().Contains(query)
            ).ToList();
        }
    }

    /// <summary>Listbox selection change processing.</summary>
    private void ListCountries_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Replacing ItemsSource can clear the selection and raise this event with no item; the
        // type check skips that case.
        if (ListCountries.SelectedItem is CountryDto country)
        {
            SelectCountry(country);
            PopupCountry.IsOpen = false;
            TxtPhoneInput.Focus();
        }
    }

    /// <summary>Digit strictly only validation.</summary>
    private void TxtPhoneInput_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Typed text with any non-digit character is rejected before it reaches the box.
        e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
    }

    /// <summary>Live update of counter and validity state.</summary>
    private void TxtPhoneInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        ValidatePhoneInput();
    }

    private void ValidatePhoneInput()
    {
        if (_selectedCountry == null) return;

        // Only digits are counted, whatever else the box holds.
        string digits = Regex.Replace(TxtPhoneInput.Text ?? "", @"[^\d]", "");
        int requiredLength = _selectedCountry.PhoneLength > 0 ? _selectedCountry.PhoneLength : 10;

        TxtPhoneCounter.Text = $"{digits.Length} / {requiredLength} digits";

        // Only an exact count enables submit; with 10 required and 9 typed, the counter reads "9 /
        // 10 digits" in grey and submit stays off.
        if (digits.Length == requiredLength)
        {
            BtnSubmitPhone.IsEnabled = true;
            TxtPhoneError.Visibility = Visibility.Collapsed;
            TxtPhoneCounter.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
        }
        else
        {
            BtnSubmitPhone.IsEnabled = false;
            TxtPhoneCounter.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        }
    }

    /// <summary>Submit the validated phone number.</summary>
    private async void BtnSubmitPhone_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedCountry == null) return;

        string digits = Regex.Replace(TxtPhoneInput.Text ?? "", @"[^\d]", "");
        int requiredLength = _selectedCountry.PhoneLength > 0 ? _selectedCountry.PhoneLength : 10;

        // Checked again on submit, so a wrong length shows an error naming the country.
        if (digits.Length != requiredLength)
        {
            TxtPhoneError.Text = $"Please enter exactly {requiredLength} digits for {_selectedCountry.Name}.";
            TxtPhoneError.Visibility = Visibility.Visible;
            return;
        }

        // Disabled while the request runs so it cannot be sent twice.
        BtnSubmitPhone.IsEnabled = false;
        BtnSubmitPhone.Content = "Verifying Mobile Number...";
        TxtPhoneError.Visibility = Visibility.Collapsed;

        try
        {
            // Phone code is sent as text, for example 91 becomes "91", together with the short
            // name.
            bool success = await _authService.UpdatePhoneAsync(digits, _selectedCountry.Phonecode.ToString(), _selectedCountry.Shortname);
            if (success)
            {
                CompleteSuccessfulLogin();
            }
            else
            {
                TxtPhoneError.Text = "Failed to update phone number. Please verify and try again.";
                TxtPhoneError.Visibility = Visibility.Visible;
                // Re-enables the button and restores its label so the user can retry.
                BtnSubmitPhone.IsEnabled = true;
                BtnSubmitPhone.Content = "Complete Registration & Sign In";
            }
        }
        catch (Exception ex)
        {
            TxtPhoneError.Text = $"Error: {ex.Message}";
            TxtPhoneError.Visibility = Visibility.Visible;
            BtnSubmitPhone.IsEnabled = true;
            BtnSubmitPhone.Content = "Complete Registration & Sign In";
        }
    }

    private void CompleteSuccessfulLogin()
    {
        IsLoginSuccessful = true;
        // Non-blocking startup registration and data sync continue in background
        _ = _installationService.RegisterAsync();
        _ = _dataSyncService.SyncAsync();

        DialogResult = true;
        Close();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // Handled is set only if opening the URL does not throw; errors are swallowed.
            SpeedMonitor.Constants.ApiRoutes.OpenBrowserUrl(e.Uri?.AbsoluteUri);
            e.Handled = true;
        }
        catch { }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Cancels any sign-in still waiting, like the cancel button on the signing-in panel.
        _loginCts?.Cancel();
        DialogResult = false;
        Close();
    }
}
