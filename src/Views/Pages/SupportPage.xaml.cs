/*
 * Shows the signed-in user's support tickets, lets them read and answer a ticket's message thread,
 * and opens new tickets from an in-page form; signed-out users see a sign-in prompt instead. The
 * constructor resolves the auth and support services and subscribes to auth changes, and both that
 * event and navigation toggle the two containers and reload the list. Each load replaces _tickets
 * and restores the open ticket by Id, and DisplayTicketDetail shows its thread and blocks replies
 * for finished statuses. Replies and new tickets go through the support service, and the
 * new-ticket form blurs the content behind it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using BlurEffect = System.Windows.Media.Effects.BlurEffect;
using Effect = System.Windows.Media.Effects.Effect;
using KernelType = System.Windows.Media.Effects.KernelType;
using RenderingBias = System.Windows.Media.Effects.RenderingBias;
using SpeedMonitor.Services.UltimateAdmin;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Views.Pages
{
    public partial class SupportPage : UserControl, IPageLifecycle
    {
        /// <summary>
        /// Both services come from the application's service provider in the constructor, and
        /// GetRequiredService throws if either is not registered.
        /// </summary>
        private readonly IAuthService _authService;
        private readonly ISupportService _supportService;

        /// <summary>
        /// The list last returned by the service, replaced as a whole on each successful load and
        /// searched by Id after a reload.
        /// </summary>
        private List<TicketDto> _tickets = new List<TicketDto>();
        /// <summary>
        /// The ticket whose thread is shown, or null while the placeholder panel is up; after a
        /// reload it points to the new object with the same Id, which the identity check in
        /// SendReplyAsync relies on.
        /// </summary>
        private TicketDto? _selectedTicket;

        public SupportPage()
        {
            InitializeComponent();
            _authService = App.Services.GetRequiredService<IAuthService>();
            _supportService = App.Services.GetRequiredService<ISupportService>();

            // The handler is attached once here and OnNavigatedFrom leaves it attached, so auth
            // changes update the page even while another page is shown.
            _authService.AuthStateChanged += OnAuthStateChanged;
        }

        public void OnNavigatedTo()
        {
            // The containers are set first so a signed-out user sees the prompt at once; tickets
            // are fetched only with a session.
            UpdateViewState();
            if (_authService.IsAuthenticated)
            {
                // The task is discarded because LoadTicketsAsync catches its own exceptions and
                // reports them in a message box.
                _ = LoadTicketsAsync();
            }
        }

        public void OnNavigatedFrom()
        {
            // No-op
        }

        private void OnAuthStateChanged(bool isAuthenticated)
        {
            // Controls are touched only through the dispatcher, and InvokeAsync queues the work
            // without waiting for it to run.
            Dispatcher.InvokeAsync(() =>
            {
                UpdateViewState();
                if (isAuthenticated)
                {
                    _ = LoadTicketsAsync();
                }
            });
        }

        private void UpdateViewState()
        {
            // Exactly one container is visible, chosen from the service's current flag.
            bool loggedIn = _authService.IsAuthenticated;
            LoggedOutContainer.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            LoggedInContainer.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task LoadTicketsAsync()
        {
            try
            {
                var tickets = await _supportService.GetTicketsAsync();
                if (tickets == null)
                {
                    // The service reports a failed load as null. The list already shown stays.
                    MessageBox.Show("Your tickets could not be loaded. Please try again.", "Support", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // On success the list is rebound and the label counts it, e.g. three tickets give
                // "Your Tickets (3)".
                _tickets = tickets;
                ListTickets.ItemsSource = _tickets;
                TxtTicketCount.Text = $"Your Tickets ({_tickets.Count})";

                if (_tickets == null || _tickets.Count == 0)
                {
                    TicketsMasterDetailGrid.Visibility = Visibility.Collapsed;
                    TicketsEmptyStateContainer.Visibility = Visibility.Visible;
                }
                else
                {
                    TicketsMasterDetailGrid.Visibility = Visibility.Visible;
                    TicketsEmptyStateContainer.Visibility = Visibility.Collapsed;

                    // The old selection is looked up by Id because the reloaded tickets are new
                    // instances; if it is no longer returned, the placeholder comes back and the
                    // list selection is cleared.
                    if (_selectedTicket != null)
                    {
                        var sel = _tickets.FirstOrDefault(t => t.Id == _selectedTicket.Id);
                        if (sel != null)
                        {
                            DisplayTicketDetail(sel);
                        }
                        else
                        {
                            _selectedTicket = null;
                            PanelNoTicketSelected.Visibility = Visibility.Visible;
                            PanelChatView.Visibility = Visibility.Collapsed;
                            ListTickets.SelectedItem = null;
                        }
                    }
                    else
                    {
                        _selectedTicket = null;
                        PanelNoTicketSelected.Visibility = Visibility.Visible;
                        PanelChatView.Visibility = Visibility.Collapsed;
                        ListTickets.SelectedItem = null;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the service or from rebinding ends here, so callers that
                // discard the task see no fault.
                MessageBox.Show("Your tickets could not be loaded. Please try again.", "Support", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ListTickets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives a null SelectedItem, which fails the pattern match, so
            // nothing is redrawn.
            if (ListTickets.SelectedItem is TicketDto ticket)
            {
                DisplayTicketDetail(ticket);
            }
        }

        private void DisplayTicketDetail(TicketDto ticket)
        {
            _selectedTicket = ticket;
            PanelNoTicketSelected.Visibility = Visibility.Collapsed;
            PanelChatView.Visibility = Visibility.Visible;

            TxtDetailSubject.Text = ticket.Subject;
            TxtDetailTicketNumber.Text = ticket.TicketNumber;
            TxtDetailCategory.Text = "Category: " + ticket.Category;
            TxtDetailStatus.Text = ticket.Status.ToUpperInvariant();

            string lowerStatus = ticket.Status.ToLowerInvariant();
            // The status is compared without case, e.g. "Closed" lowers to "closed" and locks the
            // ticket, which hides the input and shows the banner with the status as the service
            // gave it.
            bool isLocked = lowerStatus == "resolved" || lowerStatus == "closed" || lowerStatus == "rejected";

            if (isLocked)
            {
                GridChatInput.Visibility = Visibility.Collapsed;
                BannerReadOnly.Visibility = Visibility.Visible;
                TxtReadOnlyReason.Text = "This ticket is " + ticket.Status + ". Communication is closed.";
            }
            else
            {
                GridChatInput.Visibility = Visibility.Visible;
                BannerReadOnly.Visibility = Visibility.Collapsed;
            }

            // The thread binds directly to the ticket's Messages collection and scrolls to the
            // newest message.
            ItemsMessages.ItemsSource = ticket.Messages;
            ScrollMessages.ScrollToBottom();
        }

        private async void BtnSendMessage_Click(object sender, RoutedEventArgs e)
        {
            // The button and the Return key both go through SendReplyAsync, so its checks cover
            // both.
            await SendReplyAsync();
        }

        private async void TxtReplyMessage_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking the key handled stops further processing of Return once a send starts.
                e.Handled = true;
                await SendReplyAsync();
            }
        }

        private async Task SendReplyAsync()
        {
            // Nothing is sent without an open ticket or with text that is blank after trimming.
            if (_selectedTicket == null) return;
            // The reply belongs to the ticket open now; another ticket may be open when it returns.
            var ticket = _selectedTicket;
            string msg = TxtReplyMessage.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(msg)) return;

            // The box is cleared before the await, so a Return pressed during the request finds it
            // empty and returns early; the button stays disabled until the finally block.
            TxtReplyMessage.Text = string.Empty;
            BtnSendMessage.IsEnabled = false;

            try
            {
                var reply = await _supportService.SendMessageAsync(ticket.Id, msg);
                if (reply != null)
                {
                    // The reply is appended to the captured ticket even when another one is now
                    // open, so it shows when that ticket is opened again.
                    ticket.Messages.Add(reply);
                    // The thread shown is redrawn only if it is still this ticket's.
                    if (!ReferenceEquals(ticket, _selectedTicket)) return;
                    // Setting null first forces a rebind, since assigning the same collection
                    // instance again is no change to the property.
                    ItemsMessages.ItemsSource = null;
                    ItemsMessages.ItemsSource = ticket.Messages;
                    ScrollMessages.ScrollToBottom();
                }
                else
                {
                    // The service reports a failed send as null; the typed text is put back.
                    TxtReplyMessage.Text = msg;
                }
            }
            finally
            {
                // This runs even if the service throws, so the button is never left disabled.
                BtnSendMessage.IsEnabled = true;
            }
        }

        private void BtnPromptSignIn_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var login = new LoginDialog();
            bool? result;
            // Inside MainWindow the dialog goes through its blurred modal helper; otherwise it is
            // a plain modal owned by whatever window holds the page, possibly none.
            if (owner is MainWindow mw)
            {
                result = mw.ShowModalWithBlur(login);
            }
            else
            {
                login.Owner = owner;
                result = login.ShowDialog();
            }

            // Only a true result counts as a sign-in; false or null leaves the view unchanged.
            if (result == true)
            {
                UpdateViewState();
                _ = LoadTicketsAsync();
            }
        }

        private async void BtnRefreshTickets_Click(object sender, RoutedEventArgs e)
        {
            await LoadTicketsAsync();
        }

        private void BtnNewTicket_Click(object sender, RoutedEventArgs e)
        {
            TxtNewSubject.Text = string.Empty;
            TxtNewMessage.Text = string.Empty;
            // The form is reset to the first category and the second priority item by index.
            ComboNewCategory.SelectedIndex = 0;
            ComboNewPriority.SelectedIndex = 1;

            // The blur on the content behind the overlay marks the form as modal; cancelling or a
            // successful submit removes it.
            LoggedInContainer.Effect = new BlurEffect
            {
                Radius = 18.0,
                KernelType = KernelType.Gaussian,
                RenderingBias = RenderingBias.Performance
            };
            ModalNewTicketOverlay.Visibility = Visibility.Visible;
            TxtNewSubject.Focus();
        }

        private void BtnCancelNewTicket_Click(object sender, RoutedEventArgs e)
        {
            LoggedInContainer.Effect = null;
            ModalNewTicketOverlay.Visibility = Visibility.Collapsed;
        }

        private async void BtnSubmitTicket_Click(object sender, RoutedEventArgs e)
        {
            string subject = TxtNewSubject.Text?.Trim() ?? string.Empty;
            string body = TxtNewMessage.Text?.Trim() ?? string.Empty;
            // With no ComboBoxItem selected, category falls back to "General" and priority to
            // "medium"; priority is sent lower-cased, e.g. "High" becomes "high".
            string cat = (ComboNewCategory.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "General";
            string priority = (ComboNewPriority.SelectedItem as ComboBoxItem)?.Content?.ToString()?.ToLowerInvariant() ?? "medium";

            if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(body))
            {
                MessageBox.Show("Please enter both a subject and description message for the ticket.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnSubmitTicket.IsEnabled = false;
            try
            {
                var ticket = await _supportService.CreateTicketAsync(subject, body, cat, priority);
                if (ticket != null)
                {
                    // The overlay is hidden before the reload; then the new ticket is found by Id
                    // in the reloaded list and selected, which opens its thread through
                    // SelectionChanged.
                    ModalNewTicketOverlay.Visibility = Visibility.Collapsed;
                    await LoadTicketsAsync();

                    var sel = _tickets.FirstOrDefault(t => t.Id == ticket.Id);
                    if (sel != null)
                    {
                        ListTickets.SelectedItem = sel;
                    }
                }
                else
                {
                    // The service reports a failed request as null. The form stays open for a retry.
                    MessageBox.Show("The ticket could not be submitted. Please try again.", "Support", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                // The blur is removed once the overlay has closed; after a failed submit both stay.
                if (ModalNewTicketOverlay.Visibility != Visibility.Visible) LoggedInContainer.Effect = null;
                BtnSubmitTicket.IsEnabled = true;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // The link opens through the application's helper; if that throws, the failure is
                // dropped and the event is left unhandled.
                SpeedMonitor.Constants.ApiRoutes.OpenBrowserUrl(e.Uri?.AbsoluteUri);
                e.Handled = true;
            }
            catch
            {
            }
        }
    }
}
