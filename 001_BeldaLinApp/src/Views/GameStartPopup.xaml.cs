using System.Windows;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.PlayLinks;
using BeldaLin.Core.Models;
using BeldaLin.Core.Sleep;

namespace BeldaLin.App.Views;

/// <summary>
/// The note shown when a game starts with news waiting for it since it was last played. Whether
/// it shows, only refreshes the News badge or stays quiet is <see cref="PopupDecision"/>'s call,
/// from the notification setting, the companion app, the game's mute, the digest and whether the
/// game is full screen.
/// </summary>
public partial class GameStartPopup : Window
{
    private const int StoriesShown = 3;

    private readonly AppServices _services;
    private readonly Action<string> _openDigest;
    private readonly Action _reload;
    /// <summary>
    /// Settings as they were before the current start: the play recorder stamps the game as
    /// played now before this popup hears of the start.
    /// </summary>
    private CompanionSettings _before;
    private string _title = string.Empty;

    public GameStartPopup(AppServices services, Action<string> openDigest, Action reload)
    {
        InitializeComponent();
        _services = services;
        _openDigest = openDigest;
        _reload = reload;
        _before = services.CompanionSettingsStore.Load();
        // The watcher raises this off the UI thread.
        services.GameWatcher.GameStarted += (exe, _) => Dispatcher.BeginInvoke(new Action(() => OnGameStarted(exe)));
    }

    private void OnGameStarted(string exe)
    {
        var before = _before;
        var settings = _services.CompanionSettingsStore.Load();
        _before = settings;
        var game = GameTitleResolver.Resolve(exe, _services.LibraryService.GetDetectedGames());
        if (game == null) return;

        var digest = DigestSince(game, before.GetLastPlayed(game.Title));
        var action = PopupDecision.Decide(new PopupInput(
            settings.NotificationsEnabled,
            _services.CompanionProcessDetector.IsRunning(),
            settings.IsGameMuted(game.Title),
            digest.Total,
            IsGameFullScreen()));
        if (action == PopupAction.None) return;
        // The News page re-reads its unread count: that is the badge.
        _reload();
        if (action == PopupAction.Show) ShowDigest(digest);
    }

    /// <summary>
    /// NewsRefresher.DigestFromCache over the saved last-played time would count from this very
    /// start, so the cached stories are read here with the time before it.
    /// </summary>
    private GameDigest DigestSince(DetectedGame game, DateTime? lastPlayed)
    {
        var snapshot = _services.NewsRefresher.Current;
        var key = SiteKeys.KeyForTitle(game.Title) ?? string.Empty;
        return NewsStore.BuildDigest(game, lastPlayed,
            snapshot.NewsByKey.GetValueOrDefault(key), snapshot.PatchesByKey.GetValueOrDefault(key));
    }

    private void ShowDigest(GameDigest digest)
    {
        _title = digest.GameTitle;
        GameText.Text = digest.GameTitle;
        SummaryText.Text = $"{digest.PatchCount} patch note{(digest.PatchCount == 1 ? "" : "s")} and " +
                           $"{digest.ArticleCount} article{(digest.ArticleCount == 1 ? "" : "s")} since you last played.";
        StoryList.ItemsSource = digest.RecentPatches.Concat(digest.RecentArticles).Take(StoriesShown).ToList();
        Show();
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
    }

    private void OpenDigest_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        _openDigest(_title);
    }

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        var title = _title;
        _services.CompanionSettingsStore.Update(s => s.SetGameMuted(title, true));
        _reload();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Hide();

    /// <summary>A window of one of the running games covers its whole monitor.</summary>
    private bool IsGameFullScreen()
    {
        // No window to read (hidden, minimised, or its process gone) is not full screen.
        if (new RealForegroundProbe(_services.ProcessSnapshot).Get() is not { } fg) return false;
        return PopupDecision.IsFullScreen(fg.Pid, _services.GameWatcher.CurrentGamePids,
            new RectI(fg.Window.Left, fg.Window.Top, fg.Window.Right, fg.Window.Bottom),
            new RectI(fg.Monitor.Left, fg.Monitor.Top, fg.Monitor.Right, fg.Monitor.Bottom));
    }
}
