using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DorvaVia.Client.Services;

namespace DorvaVia.Client;

public partial class ApproveWindow : Window
{
    private const int TimeoutSeconds = 30;
    private TaskCompletionSource<bool>? _answer;
    private bool _allowed;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _remaining = TimeoutSeconds;

    public ApproveWindow(string name, string id) : this()
    {
        SetTexts(Loc.T("Dialog_Title"), Loc.T("Dialog_Text", name, id));
    }

    private ApproveWindow()
    {
        InitializeComponent();
        UpdateCountdown();
        _timer.Tick += (_, _) =>
        {
            if (--_remaining <= 0)
            {
                Answer(false);
            }
            else
            {
                UpdateCountdown();
            }
        };
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    public static ApproveWindow Custom(string title, string message)
    {
        var window = new ApproveWindow();
        window.SetTexts(title, message);
        return window;
    }

    private void SetTexts(string title, string message)
    {
        Title = title;
        HeaderText.Text = title;
        MessageText.Text = message;
    }

    private void UpdateCountdown()
    {
        CountdownText.Text = Loc.T("Dialog_Timeout", _remaining);
    }

    /// <summary>
    /// Asks the operator, modeless so the capture pipeline keeps running while the
    /// decision is pending. Timing out or closing the window counts as "no".
    /// </summary>
    public Task<bool> AskAsync(Window owner)
    {
        var answer = _answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (owner.IsVisible)
        {
            // Owned rather than dialog-modal. The copy that asks can be on a
            // machine nobody is sitting at, and a modal dialog there holds the
            // whole session hostage.
            Owner = owner;
        }
        owner.Closed += Owner_Closed;
        Closed += (_, _) =>
        {
            owner.Closed -= Owner_Closed;
            answer.TrySetResult(_allowed);
        };
        Show();
        return answer.Task;
    }

    private void Owner_Closed(object? sender, EventArgs e)
    {
        if (IsVisible)
        {
            Close();
        }
    }

    private void Answer(bool allowed)
    {
        if (_answer is null)
        {
            DialogResult = allowed;
            return;
        }
        _allowed = allowed;
        Close();
    }

    private void Allow_Click(object sender, RoutedEventArgs e) => Answer(true);

    private void Deny_Click(object sender, RoutedEventArgs e) => Answer(false);

    private void Window_SourceInitialized(object? sender, EventArgs e) => DarkTitleBar.Apply(this);
}
