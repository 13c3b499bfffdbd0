using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>
/// The sign-in: user name, password and the server's address. After a restart the program made of itself it signs in
/// with the handed-over credentials on its own; a blocked version cannot sign in at all.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly AppSettings _settings;
    private readonly bool _blocked;
    private readonly CredentialHandover.Credentials? _handedOver;

    /// <summary>The signed-in account once the dialog closes with true.</summary>
    public UserSession? Session { get; private set; }

    public LoginWindow(AppSettings settings, string? notice, bool autoSignIn, string? blockedMessage)
    {
        InitializeComponent();
        _settings = settings;
        UserBox.Text = settings.LastUsername ?? "";
        ServerBox.Text = settings.ApiBaseUrl;
        ShowText(NoticeBar, NoticeText, notice);
        ShowText(BlockedBar, BlockedText, blockedMessage);
        // The version gate: this version may not sign in.
        _blocked = blockedMessage is not null;
        SignInButton.IsEnabled = !_blocked;
        // Taken even when blocked, so that it does not stay behind.
        if (autoSignIn) _handedOver = CredentialHandover.Take();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_handedOver is { } given && !_blocked)
        {
            UserBox.Text = given.User;
            PasswordInput.Password = given.Password;
            await SignInAsync();
            return;
        }
        if (UserBox.Text.Length > 0) PasswordInput.Focus();
        else UserBox.Focus();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e) => await SignInAsync();

    private async Task SignInAsync()
    {
        var user = IdText.Normalize(UserBox.Text).Trim();
        var password = PasswordInput.Password;
        var address = ServerBox.Text.Trim();
        ShowText(FailureText, FailureText, null);
        if (user.Length == 0 || password.Length == 0)
        {
            ShowText(FailureText, FailureText, Loc.T("Login_Missing"));
            return;
        }

        SetBusy(true);
        ApiClient? api = null;
        try
        {
            api = new ApiClient(address);
            var response = (await api.LoginAsync(user, password, device: RemoteClient.LoginDevice))!;
            // Closed while waiting: nobody takes the session.
            if (!IsVisible) return;
            api.Token = response.Token;
            Session = new UserSession(api, response);
            api = null;
            CredentialHandover.Remember(user, password);
            _settings.LastUsername = user;
            _settings.ApiBaseUrl = address;
            _settings.Save();
            DialogResult = true;
        }
        catch (UriFormatException)
        {
            ShowText(FailureText, FailureText, Loc.T("Login_BadAddress"));
        }
        catch (ApiException ex)
        {
            ShowText(FailureText, FailureText, Loc.Api(ex));
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            ShowText(FailureText, FailureText, Loc.T("Api_bad_response"));
        }
        finally
        {
            api?.Dispose();
            if (Session is null) SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        UserBox.IsEnabled = PasswordInput.IsEnabled = ServerBox.IsEnabled = !busy;
        SignInButton.IsEnabled = !busy && !_blocked;
        SignInButton.Content = Loc.T(busy ? "Login_SigningIn" : "Login_SignIn");
    }

    private static void ShowText(FrameworkElement holder, TextBlock text, string? value)
    {
        text.Text = value ?? "";
        holder.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Window_SourceInitialized(object sender, EventArgs e) => DarkTitleBar.Apply(this);
}
