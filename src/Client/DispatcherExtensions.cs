/*
 * Adds fire-and-forget dispatcher calls that log exceptions through Logger.Error instead of
 * letting them reach the dispatcher's unhandled-exception path.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace Belmetra.Client
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Queues the action at the dispatcher's default priority without waiting for it to run.
        /// </summary>
        public static void InvokeSafeAsync(this Dispatcher dispatcher, Action action)
        {
            dispatcher.InvokeAsync(() => {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception in Dispatcher.InvokeSafeAsync", ex);
                }
            });
        }

        /// <summary>
        /// Same as the overload above, but the caller picks the queue priority.
        /// </summary>
        public static void InvokeSafeAsync(this Dispatcher dispatcher, Action action, DispatcherPriority priority)
        {
            dispatcher.InvokeAsync(() => {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Logger.Error("Unhandled exception in Dispatcher.InvokeSafeAsync", ex);
                }
            }, priority);
        }
    }



}
