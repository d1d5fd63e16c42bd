/*
 * Gives the Cast framework its options: a fixed receiver application id and no additional session
 * providers.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Cast;
using Android.Gms.Cast.Framework;
using Android.Runtime;

namespace Podcasts.Droid.Services
{
    [Preserve]
    [Android.Runtime.Register("Podcasts/Droid/Services/CastOptionsProvider")]
    public class CastOptionsProvider : Java.Lang.Object, IOptionsProvider
    {
        public IList<SessionProvider> GetAdditionalSessionProviders(Context appContext)
        {
            // No session providers are added beyond the ones the Cast framework already has.
            return null;
        }

        public CastOptions GetCastOptions(Context appContext)
        {
            return new CastOptions.Builder().SetReceiverApplicationId("CC1AD845").Build();
        }
    }
}
