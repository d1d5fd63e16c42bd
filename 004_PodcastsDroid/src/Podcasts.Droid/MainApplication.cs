/*
 * Android application entry point that delegates MAUI app construction to
 * MauiProgram.CreateMauiApp; the IntPtr/JniHandleOwnership constructor lets the Android runtime
 * create the managed instance.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace Podcasts.Droid
{
    [Application]
    public class MainApplication : MauiApplication
    {
        public MainApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
