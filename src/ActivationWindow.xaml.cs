/*
 * Shows the current license status and lets the user activate a key, force a server re-check, open
 * the purchase and pricing pages and, in development builds, reset test state. Each action that
 * may change the license ends by calling RefreshState, which reads a fresh state from the license
 * service and rebuilds the badge, status text, lifecycle note and Free counter from it.
 * LicenseChanged is set whenever an action may have altered the license, so the opener can tell
 * after the window closes whether to reload its own license view. The async handlers disable their
 * controls while a server call runs and re-enable them in finally.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MediaDuplicateFinder.Infrastructure;
using MediaDuplicateFinder.Models;
using MediaDuplicateFinder.Services;

namespace MediaDuplicateFinder;

public partial class ActivationWindow : Window
{
    private const string PurchaseProUrl = "https://store.example/buy.html?product=PRO";
    private const string PricingUrl = "https://store.example/pricing";

    /// <summary>
    /// Shared by every handler; when no service is passed, the constructor creates its own.
    /// </summary>
    private readonly LicenseService _licenseService;
    private readonly string? _notice;

    /// <summary>
    /// Only ever set to true here and never reset, so it records whether an activation succeeded, a
    /// refresh was attempted or a reset happened while the window was open.
    /// </summary>
    public bool LicenseChanged { get; private set; }

    public ActivationWindow(LicenseService? licenseService = null, string? notice = null)
    {
        _licenseService = licenseService ?? new LicenseService();
        _notice = notice;
        // Named elements such as NoticeText exist only after InitializeComponent, so it must run
        // before the notice and development panels are filled.
        InitializeComponent();
        DarkWindow.Enable(this);

        if (!string.IsNullOrWhiteSpace(_notice))
        {
            NoticeText.Text = _notice;
            NoticeBorder.Visibility = Visibility.Visible;
        }

        // Only development builds show the panel with the server address and testing hint;
        // otherwise the panel is left untouched.
        if (_licenseService.IsDevelopmentBuild)
        {
            DevelopmentPanel.Visibility = Visibility.Visible;
            DevelopmentHintText.Text = "License Server: "
                + _licenseService.ActivationServerUrl
                + ". Для lifecycle-теста можно сбросить активацию в Docker-админке и нажать «Принудительно обновить серверную лицензию». Legacy Debug-ключ MDF-PRO-LOCAL-TEST оставлен только как запасной.";
        }

        RefreshState();
    }

    /// <summary>
    /// Called after every action, so it first hides the lifecycle text, decision reason and refresh
    /// button; otherwise elements from an earlier state would stay visible.
    /// </summary>
    private void RefreshState()
    {
        var state = _licenseService.GetState();
        PlanText.Text = state.PlanText;
        LicenseLifecycleText.Visibility = Visibility.Collapsed;
        DecisionReasonBorder.Visibility = Visibility.Collapsed;
        RefreshExistingLicenseButton.Visibility = Visibility.Collapsed;

        // Pro hides the Free counter and activation card and returns early, so the Free counter
        // below is not updated. A permanent license shows a fixed note. A stored signed license
        // shows its offline grace text, and the refresh button appears only when the service
        // reports that a refresh is needed.
        if (state.IsPro)
        {
            var productName = string.Equals(state.ProductPlanCode, "FAMILY", StringComparison.OrdinalIgnoreCase)
                ? "Pro Family"
                : "Pro";
            // The device count is shown only when the plan has a device limit, and active devices
            // are shown as at least 1, so ActiveDevices 0 with MaxDevices 3 reads "1 из 3".
            var deviceText = state.MaxDevices > 0
                ? $" Активных устройств: {Math.Max(1, state.ActiveDevices)} из {state.MaxDevices}."
                : string.Empty;
            LicenseStatusText.Text = $"{productName} активирован. Удаление файлов не ограничено." + deviceText;
            PlanBadge.Background = (Brush)FindResource("SuccessSoftBrush");
            PlanText.Foreground = (Brush)FindResource("SuccessBrush");
            FreeProgressPanel.Visibility = Visibility.Collapsed;
            ActivationCard.Visibility = Visibility.Collapsed;
            if (state.IsPermanent)
            {
                LicenseLifecycleText.Text = "Постоянная офлайн-лицензия: License Server больше не требуется.";
                LicenseLifecycleText.Visibility = Visibility.Visible;
            }
            else if (state.HasStoredSignedLicense)
            {
                LicenseLifecycleText.Text = BuildLifecycleText(state);
                LicenseLifecycleText.Visibility = Visibility.Visible;
                if (state.NeedsOnlineRefresh)
                {
                    RefreshExistingLicenseButton.Visibility = Visibility.Visible;
                }
            }
            return;
        }

        PlanBadge.Background = (Brush)FindResource("AccentSoftBrush");
        PlanText.Foreground = (Brush)FindResource("AccentMutedBrush");
        FreeProgressPanel.Visibility = Visibility.Visible;
        ActivationCard.Visibility = Visibility.Visible;

        var deleted = state.DeletedFileCount;
        var remaining = state.RemainingFreeDeletions;
        // Free-state explanations are checked in a fixed order, so a state that is both suspended
        // and revoked shows only the suspension. Suspension and an expired offline period show the
        // refresh button. Revoked, refunded, reset and rejected states tell the user to enter a
        // key instead.
        if (state.IsSuspended)
        {
            LicenseStatusText.Text = "Лицензия временно приостановлена. Сейчас действует Free.";
            ShowDecisionReason(state.ServerDecisionReason, "Причина приостановки", "WarningSoftBrush", "WarningBrush");
            LicenseLifecycleText.Text = "После снятия приостановки Pro восстановится автоматически при следующей проверке License Server. Повторно вводить ключ не нужно.";
            LicenseLifecycleText.Visibility = Visibility.Visible;
            RefreshExistingLicenseButton.Visibility = Visibility.Visible;
        }
        else if (state.IsRevoked)
        {
            LicenseStatusText.Text = "Лицензия отозвана. Сейчас действует Free.";
            ShowDecisionReason(state.ServerDecisionReason, "Причина отзыва", "DangerSoftBrush", "DangerBrush");
            LicenseLifecycleText.Text = "Текущий серверный токен удалён. Если право на Pro будет восстановлено администратором, активируй лицензионный ключ заново.";
            LicenseLifecycleText.Visibility = Visibility.Visible;
        }
        else if (state.IsRefunded)
        {
            LicenseStatusText.Text = "Лицензия отключена после возврата оплаты. Сейчас действует Free.";
            ShowDecisionReason(state.ServerDecisionReason, "Причина отключения", "DangerSoftBrush", "DangerBrush");
            LicenseLifecycleText.Text = "Текущий серверный токен удалён. Для повторного использования Pro потребуется новая или восстановленная лицензия.";
            LicenseLifecycleText.Visibility = Visibility.Visible;
        }
        else if (state.IsActivationReset)
        {
            LicenseStatusText.Text = "Активация этого устройства сброшена. Сейчас действует Free.";
            LicenseLifecycleText.Text = "Если лицензия остаётся активной и в ней есть свободный слот, введи тот же ключ ещё раз для повторной активации устройства.";
            LicenseLifecycleText.Visibility = Visibility.Visible;
        }
        else if (state.ServerRejectedToken)
        {
            LicenseStatusText.Text = "Сохранённая лицензия была отклонена License Server. Сейчас действует Free.";
            LicenseLifecycleText.Text = "Текущий токен больше не даёт Pro. Открой активацию и проверь действующий лицензионный ключ.";
            LicenseLifecycleText.Visibility = Visibility.Visible;
        }
        else if (state.LifecycleStatus == LicenseLifecycleStatus.Expired && state.HasStoredSignedLicense)
        {
            LicenseStatusText.Text = "Офлайн-период Pro закончился. До успешной проверки сервера действует Free.";
            LicenseLifecycleText.Text = BuildLifecycleText(state);
            LicenseLifecycleText.Visibility = Visibility.Visible;
            RefreshExistingLicenseButton.Visibility = Visibility.Visible;
        }
        else
        {
            // A remaining count of 0 or below gives the limit-exhausted message instead of a
            // count.
            LicenseStatusText.Text = remaining > 0
                ? $"Free активен. Осталось удалить {remaining:N0} из {state.FreeDeletionLimit:N0} файлов."
                : "Free активен. Бесплатный лимит удаления исчерпан.";
        }

        // Runs for every Free branch. The bar's maximum is the limit, so 12 deleted out of 50
        // fills about a quarter of it.
        FreeCounterText.Text = $"{deleted:N0} из {state.FreeDeletionLimit:N0}";
        FreeProgressBar.Maximum = state.FreeDeletionLimit;
        FreeProgressBar.Value = deleted;
    }

    /// <summary>
    /// A null or blank reason shows a placeholder, and other reasons are trimmed. The resource keys
    /// must exist, because FindResource throws when a key is not found.
    /// </summary>
    private void ShowDecisionReason(string? reason, string title, string backgroundResource, string accentResource)
    {
        DecisionReasonTitle.Text = title;
        DecisionReasonText.Text = string.IsNullOrWhiteSpace(reason) ? "Причина не указана." : reason.Trim();
        DecisionReasonBorder.Background = (Brush)FindResource(backgroundResource);
        DecisionReasonBorder.BorderBrush = (Brush)FindResource(accentResource);
        DecisionReasonTitle.Foreground = (Brush)FindResource(accentResource);
        DecisionReasonBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// GraceUntilUtc is converted to local time and formatted as day.month.year hours:minutes, or a
    /// not-set placeholder when it is null. Any status other than Fresh, RefreshRequired or Expired
    /// yields an empty string.
    /// </summary>
    private static string BuildLifecycleText(LicenseState state)
    {
        if (state.IsPermanent)
        {
            return "Постоянная офлайн-лицензия.";
        }

        var offlineUntil = state.GraceUntilUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "не задан";
        return state.LifecycleStatus switch
        {
            LicenseLifecycleStatus.Fresh => $"Статус лицензии проверяется при каждом запуске. Если сервер временно недоступен, Pro продолжит работать офлайн до {offlineUntil}.",
            LicenseLifecycleStatus.RefreshRequired => $"Не удалось обновить лицензию через сервер. Pro временно работает офлайн до {offlineUntil}.",
            LicenseLifecycleStatus.Expired => $"Срок автономной работы закончился {offlineUntil}. Подключись к интернету и нажми «Проверить лицензию сейчас».",
            _ => string.Empty
        };
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        await ActivateCurrentKeyAsync();
    }

    /// <summary>
    /// Shared by the button and the Enter key. The key box and button are disabled while the
    /// request runs and re-enabled in finally, even when the call throws. On success,
    /// LicenseChanged is set and the state redrawn before DialogResult is set, which closes a
    /// window opened as a dialog. On failure, the window stays open with the message in warning
    /// colour.
    /// </summary>
    private async System.Threading.Tasks.Task ActivateCurrentKeyAsync()
    {
        ActivateButton.IsEnabled = false;
        LicenseKeyTextBox.IsEnabled = false;
        ActivationMessageText.Text = "Проверяем ключ через " + _licenseService.ActivationServerUrl + "…";
        ActivationMessageText.Foreground = (Brush)FindResource("TextSecondaryBrush");

        try
        {
            var result = await _licenseService.ActivateAsync(LicenseKeyTextBox.Text);
            ActivationMessageText.Text = result.Message;
            ActivationMessageText.Foreground = (Brush)FindResource(result.Success ? "SuccessBrush" : "WarningBrush");

            if (result.Success)
            {
                LicenseChanged = true;
                RefreshState();
                DialogResult = true;
            }
        }
        finally
        {
            ActivateButton.IsEnabled = true;
            LicenseKeyTextBox.IsEnabled = true;
        }
    }

    private async void RefreshExistingLicense_Click(object sender, RoutedEventArgs e)
    {
        await RefreshExistingLicenseAsync(force: true);
    }

    private async void RefreshDevelopment_Click(object sender, RoutedEventArgs e)
    {
        await RefreshExistingLicenseAsync(force: true);
    }

    /// <summary>
    /// Both handlers pass force as true. LicenseChanged becomes true when the service attempted a
    /// server call and stays true if it already was. The state is redrawn whether or not the check
    /// succeeded, so the display follows the service after every check.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshExistingLicenseAsync(bool force)
    {
        RefreshExistingLicenseButton.IsEnabled = false;
        RefreshDevelopmentButton.IsEnabled = false;
        ActivationMessageText.Text = "Проверяем сохранённую лицензию через " + _licenseService.ActivationServerUrl + "…";
        ActivationMessageText.Foreground = (Brush)FindResource("TextSecondaryBrush");

        try
        {
            var result = await _licenseService.RefreshIfNeededAsync(force);
            ActivationMessageText.Text = result.Message;
            ActivationMessageText.Foreground = (Brush)FindResource(result.Success ? "SuccessBrush" : "WarningBrush");
            LicenseChanged = result.Attempted || LicenseChanged;
            RefreshState();
        }
        finally
        {
            RefreshExistingLicenseButton.IsEnabled = true;
            RefreshDevelopmentButton.IsEnabled = true;
        }
    }

    private async void LicenseKeyTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Handled must be set before the await, because event routing continues once the method
        // yields.
        e.Handled = true;
        await ActivateCurrentKeyAsync();
    }

    private void PurchasePro_Click(object sender, RoutedEventArgs e)
    {
        OpenWebsite(PurchaseProUrl, "страницу покупки Pro");
    }

    private void Pricing_Click(object sender, RoutedEventArgs e)
    {
        OpenWebsite(PricingUrl, "страницу тарифов");
    }

    /// <summary>
    /// UseShellExecute has the shell open the address in the default browser rather than treating
    /// it as a program to run. Any failure is logged, and the address is shown in a warning box so
    /// the user can open it by hand.
    /// </summary>
    private static void OpenWebsite(string url, string pageName)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            AppLogger.Error("Не удалось открыть " + pageName + ".", exception);
            MessageBox.Show(
                "Не удалось открыть " + pageName + " в браузере.\n\n" + url,
                "Не удалось открыть сайт",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void ResetDevelopment_Click(object sender, RoutedEventArgs e)
    {
        // When the service declines the reset, the window is left unchanged.
        if (!_licenseService.ResetDevelopmentState())
        {
            return;
        }

        LicenseChanged = true;
        LicenseKeyTextBox.Clear();
        ActivationMessageText.Text = "Тестовое состояние сброшено: Free, 50 удалений доступно.";
        ActivationMessageText.Foreground = (Brush)FindResource("SuccessBrush");
        RefreshState();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
