namespace BeldaLin.Core.Companion.News;

/// <summary>Where a link from the news surface may go.</summary>
public enum NewsLinkDecision
{
    Block,
    AllowInApp,
    OpenInBrowser
}
