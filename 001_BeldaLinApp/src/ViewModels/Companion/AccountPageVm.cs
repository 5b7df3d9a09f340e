/*
 * Backs the account page. Each action calls one account service, puts its result message in
 * StatusMessage, and ends with Refresh. Refresh reloads the saved settings and raises every bound
 * property, so AccountText, SyncText and the command states follow whatever the store now holds.
 * IsBusy gates almost every command through its can-execute predicate and asks WPF to re-query
 * when it flips. A sign-in holds a cancellation source while it runs. The provider list is fetched
 * at construction when no one is signed in.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.Account;
using BeldaLin.Core.Companion.PlayLinks;
using QRCoder;

namespace BeldaLin.App.ViewModels.Companion;

/// <summary>
/// The account page: sign in through the site (device handshake with a confirm number), pair with
/// a code, sign out, import the older companion app's sign-in, sync the library, show a phone QR
/// and switch the site's play links on or off.
/// </summary>
public class AccountPageVm : ViewModelBase
{
    private readonly CompanionSettingsStore _store;
    private readonly SignInFlow _signIn;
    private readonly AccountActions _actions;
    private readonly ImportFromCompanion _import;
    private readonly SyncService _sync;
    private readonly PhoneQrService _phoneQr;
    private readonly ProtocolRegistration _protocol;
    /// <summary>
    /// Snapshot of the store. Every derived property reads it, so it stays stale until Refresh
    /// reloads it.
    /// </summary>
    private CompanionSettings _settings;
    /// <summary>
    /// Non-null only while SignInAsync runs. IsSigningIn and the cancel command's predicate both
    /// read it.
    /// </summary>
    private CancellationTokenSource? _signInCts;
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private string _checkCode = string.Empty;
    private string _pairingCode = string.Empty;
    private string? _phoneQrUrl;
    private BitmapImage? _phoneQrImage;

    public ObservableCollection<ProviderVm> Providers { get; } = new();

    public bool IsSignedIn => _settings.IsPaired;
    public bool IsAccount => AccountRules.IsValidUserToken(_settings.Token);

    /// <summary>
    /// Three cases. Not paired gives "Not signed in.". Paired with a valid user token gives the
    /// display name, or "Gamer" when it has none. Paired without one means a pairing code was used.
    /// </summary>
    public string AccountText => !IsSignedIn ? "Not signed in."
        : IsAccount ? "Signed in as " + (_settings.UserDisplayName ?? "Gamer") + "."
        : "Paired with a code.";

    /// <summary>
    /// Example: a successful sync an hour ago with no saved message reads "Synced. (" plus the
    /// relative-time text from NewsPageVm and ")". With no LastSyncAt, the success and error fields
    /// are not read.
    /// </summary>
    public string SyncText => _settings.LastSyncAt is not DateTime at ? "Not synced yet."
        : (_settings.LastSyncOk ? _settings.LastSyncMessage ?? "Synced." : _settings.LastSyncError ?? "The last sync failed.")
          + " (" + NewsPageVm.FormatRelativeTime(at.ToLocalTime()) + ")";

    public bool CanImport => !IsBusy && _import.IsAvailable();

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The command predicates read IsBusy. Without this re-query, buttons could keep their
            // old enabled state until WPF next re-evaluates on its own.
            if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsSigningIn => _signInCts != null;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>The site's four-digit confirm number, to match on both screens while signing in.</summary>
    public string CheckCode
    {
        get => _checkCode;
        private set => SetProperty(ref _checkCode, value);
    }

    public string PairingCode
    {
        get => _pairingCode;
        set => SetProperty(ref _pairingCode, value);
    }

    public string? PhoneQrUrl
    {
        get => _phoneQrUrl;
        private set => SetProperty(ref _phoneQrUrl, value);
    }

    public BitmapImage? PhoneQrImage
    {
        get => _phoneQrImage;
        private set => SetProperty(ref _phoneQrImage, value);
    }

    public bool PlayLinksEnabled
    {
        get => _settings.ProtocolEnabled;
        set
        {
            // Skips a binding echo of the current value, so Enable or Disable runs only on a real
            // change.
            if (value == _settings.ProtocolEnabled) return;
            var result = value ? _protocol.Enable() : _protocol.Disable();
            StatusMessage = result.Message;
            // The getter reads _settings, so after this reload the toggle shows what the store
            // holds rather than the value that was requested.
            Refresh();
        }
    }

    public ICommand LoadProvidersCommand { get; }
    public ICommand CancelSignInCommand { get; }
    public ICommand SavePairingCodeCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand SyncNowCommand { get; }
    public ICommand PhoneQrCommand { get; }

    public AccountPageVm(CompanionSettingsStore store, SignInFlow signIn, AccountActions actions,
        ImportFromCompanion import, SyncService sync, PhoneQrService phoneQr, ProtocolRegistration protocol)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _signIn = signIn ?? throw new ArgumentNullException(nameof(signIn));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _import = import ?? throw new ArgumentNullException(nameof(import));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        _phoneQr = phoneQr ?? throw new ArgumentNullException(nameof(phoneQr));
        _protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
        // Loaded once here; later reads go through Refresh.
        _settings = _store.Load();

        LoadProvidersCommand = new RelayCommand(LoadProvidersAsync, () => !IsBusy);
        CancelSignInCommand = new RelayCommand(() => _signInCts?.Cancel(), () => IsSigningIn);
        SavePairingCodeCommand = new RelayCommand(SavePairingCode, () => !IsBusy && !string.IsNullOrWhiteSpace(PairingCode));
        SignOutCommand = new RelayCommand(SignOut, () => !IsBusy && IsSignedIn);
        ImportCommand = new RelayCommand(Import, () => CanImport);
        SyncNowCommand = new RelayCommand(SyncNowAsync, () => !IsBusy && IsSignedIn);
        PhoneQrCommand = new RelayCommand(ShowPhoneQrAsync, () => !IsBusy && IsAccount);

        // Sync runs on a timer too; its result line follows on the UI thread.
        _sync.Changed += () =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(new Action(Refresh));
        };
        // Started without awaiting, so the constructor returns before the providers arrive.
        if (!IsSignedIn) _ = LoadProvidersAsync();
    }

    /// <summary>Re-reads the saved account state and re-raises every bound value.</summary>
    public void Refresh()
    {
        _settings = _store.Load();
        // An empty property name tells WPF bindings that every property changed, including
        // IsSigningIn and CanImport.
        OnPropertyChanged(string.Empty);
    }

    public async Task LoadProvidersAsync()
    {
        var names = await _signIn.GetProvidersAsync();
        Providers.Clear();
        foreach (var name in names)
            Providers.Add(new ProviderVm(name, n => _ = SignInAsync(n), () => !IsBusy));
        // An empty provider list is taken to mean account sign-in is off, and pairing is offered
        // instead.
        if (Providers.Count == 0) StatusMessage = "Account sign-in is switched off right now. You can pair with a code.";
    }

    public async Task SignInAsync(string provider)
    {
        // Guards against a second sign-in, since the ProviderVm callback discards the task and can
        // fire again.
        if (IsBusy) return;
        IsBusy = true;
        _signInCts = new CancellationTokenSource();
        // IsSigningIn is derived from _signInCts, so its change has to be raised by hand.
        OnPropertyChanged(nameof(IsSigningIn));
        StatusMessage = "Finish the sign-in in your browser.";
        try
        {
            // The callback shows the confirm number as soon as the flow reports it, while the flow
            // is still running.
            var result = await _signIn.RunAsync(provider, code => CheckCode = code, _signInCts.Token);
            StatusMessage = result.Message;
        }
        finally
        {
            // Runs after success, failure or cancellation. Nulling the source turns IsSigningIn
            // off, and Refresh raises it.
            _signInCts.Dispose();
            _signInCts = null;
            CheckCode = string.Empty;
            IsBusy = false;
            Refresh();
        }
    }

    private void SavePairingCode()
    {
        var result = _actions.SavePairingCode(PairingCode);
        StatusMessage = result.Message;
        // The code is kept on failure so the user can correct it.
        if (result.Ok) PairingCode = string.Empty;
        Refresh();
    }

    private void SignOut()
    {
        _actions.SignOut();
        // The QR is tied to the account, so it is dropped on sign-out.
        PhoneQrUrl = null;
        PhoneQrImage = null;
        StatusMessage = "Signed out.";
        Refresh();
    }

    private void Import()
    {
        StatusMessage = _import.Import().Message;
        Refresh();
    }

    private async Task SyncNowAsync()
    {
        // No busy guard here; it relies on the command's predicate.
        IsBusy = true;
        try
        {
            StatusMessage = (await _sync.SyncAsync(userInitiated: true)).Message;
        }
        catch (Exception)
        {
            // Any exception from the sync becomes this one generic line.
            StatusMessage = "The sync didn't go through.";
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    private async Task ShowPhoneQrAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _phoneQr.CreateAsync();
            StatusMessage = result.Message;
            // On failure both the URL and the image are cleared, so no stale QR stays on screen.
            PhoneQrUrl = result.Ok ? result.Url : null;
            PhoneQrImage = result.Ok ? QrImage(result.Url) : null;
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    private static BitmapImage QrImage(string text)
    {
        // PNG bytes at error-correction level M, 8 pixels per module.
        var png = PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, 8);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit. Freeze then makes the image read-only so
        // it can be used from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
