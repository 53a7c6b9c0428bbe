/*
 * Background agent that refreshes the lock screen image at most once every five hours. OnInvoke
 * reads the last successful change time stored under "last", skips recent runs or runs where this
 * app isn't the lock screen provider, and otherwise queues SetImage on the dispatcher. SetImage
 * generates an image, applies it, records the time and signals completion in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Phone.Scheduler;
using FlickrScreenGenerator;

namespace FlickrScreenAgent
{
    public class ScheduledAgent : ScheduledTaskAgent
    {
        static ScheduledAgent()
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                Application.Current.UnhandledException += UnhandledException;
            });
        }

        /// Code to execute on Unhandled Exceptions
        private static void UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        protected override void OnInvoke(ScheduledTask task)
        {
            object tmp;
            DateTime? last = null;

            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue("last", out tmp))
                last = (DateTime)tmp;
            if (last != null)
            {
                var span = DateTime.Now - last;
                // For example, a last change at 08:00 and an invocation at 12:00 gives a four-hour
                // span, so the agent finishes without work.
                if (span < TimeSpan.FromHours(5))
                {
                    NotifyComplete();
                    return;
                }
            }

            if (Windows.Phone.System.UserProfile.LockScreenManager.IsProvidedByCurrentApplication)
                Deployment.Current.Dispatcher.BeginInvoke(SetImage);
            else NotifyComplete();
        }


        private async void SetImage()
        {
            var generator = new Generator();
            Uri uri;

            try
            {
                uri = await generator.GenerateLockScreenAsync();

                // A null uri leaves "last" unchanged, so the next invocation tries again instead
                // of waiting five hours.
                if (uri != null)
                {
                    Windows.Phone.System.UserProfile.LockScreen.SetImageUri(uri);
                    IsolatedStorageSettings.ApplicationSettings["last"] = DateTime.Now;
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }

            }
            finally
            {
                // Completion is signalled here even when generation throws.
                NotifyComplete();
            }
        }
    }
}
