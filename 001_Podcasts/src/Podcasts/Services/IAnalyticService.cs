/*
 * Usage tracking contract: a user id, the podcast count and current feed as context, page views,
 * category and action events, and exceptions with extra key-value details.
 */
using Podcasts.Pages.PodcastsList;
using System;
using System.Collections.Generic;

namespace Podcasts.Services
{
    public interface IAnalyticService
    {
        string UserId { get; }

        void SetNumberOfPodcast(int number);

        void SetCurrentPodcastFeedUrl(string feedUrl);
        void TrackPageView(string pageName);
        void TrackAction(string categoryName, string actionName);

        void SendException(Exception e, IDictionary<string, string> extraInfo);
    }
}
