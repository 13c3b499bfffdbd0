using System;
using DorvaVia.Client.Capture;
using DorvaVia.Core.Api;
using DorvaVia.Core.Protocol;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DorvaVia.Client.Services.Service;

/// <summary>
/// The copy of the program that the Guest Host service starts in the console session: not the
/// interface, but the same code running where a screen can be seen
///
/// It exists because a Windows service runs in session 0, with nothing on a screen. So the service
/// starts a copy of the program in the console session, which can see the screen, and this is the
/// part of the program that copy runs
///
/// The agent reads its settings from the service configuration, never from the interface's
/// settings file
/// </summary>
public static class ServiceAgent
{
    /// <summary>True once this process has entered as the service agent</summary>
    public static bool IsRunning { get; private set; }

    /// <summary>Whether the running configuration was entered for a support class.</summary>
    public static bool ForSupport { get; private set; }

    /// <summary>Whether sign-in most recently refused the stored credentials as unusable.</summary>
    public static bool CredentialsRefused { get; private set; }

    /// <summary>Publishes the effective preference for service-hosted sessions.</summary>
    public static void AnnounceHostInfo(bool unattendedEnabled)
    {
        RemoteClient.LocalHostInfo = new(
            ServiceMode: true,
            CanRestart: true,
            UnattendedEnabled: unattendedEnabled,
            CanSwitchLanguage: true);
    }

    /// <summary>
    /// Marks this process as the service agent: it uses the agent's own settings file, follows the
    /// input desktop, and announces itself without unattended access until the settings are read
    /// </summary>
    public static void Enter()
    {
        IsRunning = true;
        AppSettings.UseAgentFile(ServiceConfig.AgentSettingsPath);

        // The agent always follows the input desktop, whatever the interface's setting says
        DesktopSwitcher.Enabled = true;

        // Unattended access is announced only once the settings have been read after sign-in
        RemoteClient.LocalHostInfo = new HostInfo(
            ServiceMode: true,
            CanRestart: true,
            UnattendedEnabled: false,
            CanSwitchLanguage: true);
    }

    /// <summary>
    /// Signs the configured account in, forever if that is what it takes: the service can start
    /// before the machine's network is up. A refusal the stored credentials themselves caused - the
    /// password was changed somewhere else - ends it, because trying again is then pointless and
    /// would lock the account out: that is the one case the agent remembers.
    ///
    /// Returns null when the agent cannot start at all (no usable configuration, an account of the
    /// wrong kind, or a refusal a new configuration would have to fix), and when cancelled while waiting.
    /// </summary>
    public static async Task<(AppSettings Settings, UserSession Session)?> SignInAsync(CancellationToken ct)
    {
        ServiceConfig? config = ServiceConfig.Load();
        if (config == null || config.GetPassword() is not { } password)
        {
            ServiceConfig.Log("agent: no usable configuration");
            return null;
        }

        // The agent's settings come from the service configuration, not the interface's settings file
        AppSettings settings = AppSettings.Load(config);
        settings.CaptureMethod = CaptureMethod.Gdi; // GDI always works, even under a locked screen
        AnnounceHostInfo(settings.UnattendedEnabled);

        while (!ct.IsCancellationRequested)
        {
            ApiClient? api = null;
            try
            {
                api = new ApiClient(settings.ApiBaseUrl);
                var resp = await api.LoginAsync(config.GuestId, password, ct, RemoteClient.LoginDevice);
                api.Token = resp.Token;

                if (resp.User.Role != UserRole.Guest && !UserRoles.IsSupportClass(resp.User.Role))
                {
                    ServiceConfig.Log("agent: the stored account is neither a guest nor a support user");
                    return null;
                }

                ForSupport = UserRoles.IsSupportClass(resp.User.Role);
                ServiceConfig.Log("agent: signed in as " + resp.User.Username
                                  + (ForSupport ? " (a support user: only a colleague's request with the access password is answered)" : ""));
                ServiceConfig.WriteHostMarker(resp.User.Username, ForSupport);

                var session = new UserSession(api, resp);
                api = null; // owned by the session now
                return (settings, session);
            }
            catch (UriFormatException)
            {
                ServiceConfig.Log("agent: the configured API address is invalid; public endpoints require HTTPS");
                return null;
            }
            catch (ApiException ex) when (ex.Status != 0 && ex.Status != 429 && ex.Status < 500)
            {
                // A real refusal of what was stored. Retrying cannot fix it, and a guest account is
                // locked out after a handful of failures
                ServiceConfig.Log("agent: sign-in refused (" + ex.Code + ")");
                CredentialsRefused = ex.Code == "invalid_credentials";
                return null;
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                ServiceConfig.Log("agent: waiting for the network (" + ex.Message + ")");
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch (OperationCanceledException) { return null; }
            }
            finally
            {
                api?.Dispose();
            }
        }

        return null;
    }
}
