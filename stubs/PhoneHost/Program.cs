// The start: does what the phone does with the app's background agent, for one run.
using System;
using System.IO.IsolatedStorage;
using FlickrScreenAgent;
using Microsoft.Phone.Scheduler;
using Windows.Graphics.Display;
using Windows.Phone.System.UserProfile;

for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
    case "--tag":
        IsolatedStorageSettings.ApplicationSettings["tag"] = args[i + 1];
        break;
    case "--provider":
        // On the phone this is read-only and follows the user's choice of provider.
        LockScreenManager.IsProvidedByCurrentApplication = args[i + 1] == "yes";
        break;
    case "--scale":
        DisplayProperties.ResolutionScale = (ResolutionScale)int.Parse(args[i + 1]);
        break;
    }
}

var completed = new ScheduledAgent().Run(new ScheduledTask());
Console.WriteLine((completed ? "completed" : "NotifyComplete never came") + "; lock screen: " + LockScreen.GetImageUri());
return completed ? 0 : 1;
