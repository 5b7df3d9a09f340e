namespace BeldaLin.Core.Sleep;

/// <summary>Hub process side effects while a game sleeps.</summary>
public interface IHubProcessTuning
{
    /// <summary>
    /// Passing false puts back the priority saved when rest began.
    /// </summary>
    void SetRestPriority(bool rest);
    void TrimMemory();
}
