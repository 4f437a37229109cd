/*
 * Runs an action once after a delay in milliseconds, without blocking the caller.
 */
using System;
using System.Threading.Tasks;

namespace SteamAchievements
{
    internal class DelayedAction
    {
        // Async
        public async void Execute(Action action, int timeout)
        {
            await Task.Delay(timeout);
            action.Invoke();
        }
    }
}
