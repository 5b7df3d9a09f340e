/*
 * Records a play when a game process starts: it resolves the executable name against the current
 * game list and passes the matched title with the current UTC time to the last-played callback.
 * The three delegates are supplied by the caller; utcNow defaults to DateTime.UtcNow when none is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldaLin.Core.Companion.PlayLinks;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion.Library
{
    public sealed class PlayRecorder
    {
        private readonly Func<IReadOnlyList<DetectedGame>> _games;
        private readonly Func<string, DateTime, Task> _setLastPlayed;
        private readonly Func<DateTime> _utcNow;

        public PlayRecorder(
            Func<IReadOnlyList<DetectedGame>> games,
            Func<string, DateTime, Task> setLastPlayed,
            Func<DateTime>? utcNow = null)
        {
            _games = games ?? throw new System.ArgumentNullException(nameof(games));
            _setLastPlayed = setLastPlayed ?? throw new System.ArgumentNullException(nameof(setLastPlayed));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Returns the matched game, or null when nothing matches or when resolving or recording
        /// throws; errors are not passed on to the caller.
        /// </summary>
        public async Task<DetectedGame?> OnGameStartedAsync(string exeName)
        {
            try
            {
                // The game list is fetched afresh on every call.
                var game = GameTitleResolver.Resolve(exeName, _games());
                if (game == null)
                {
                    return null;
                }

                await _setLastPlayed(game.Title, _utcNow()).ConfigureAwait(false);
                return game;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
