using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Podcasts.Helpers;

namespace Podcasts
{
    public partial class EpisodeDescriptionpage : ContentPage
    {
        public EpisodeDescriptionpage(string title, string content)
        {
            InitializeComponent();

            TitleLabel.Text = title;
            var source = new HtmlWebViewSource { Html = content };
#if ANDROID
            WebView.HandlerChanged += (s, e) =>
            {
                if (WebView.Handler?.PlatformView is Android.Webkit.WebView platformWebView)
                {
                    platformWebView.Settings.JavaScriptEnabled = false;
                    WebView.Source = source;
                }
            };
#else
            WebView.Source = source;
#endif

            WebView.Navigating += OnNavigating;

            NavigationPage.SetBackButtonTitle(this, string.Empty);
            On<iOS>().SetUseSafeArea(true);
        }

        void OnNavigating(object? sender, WebNavigatingEventArgs e)
        {
            if (!e.Url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                return;

            try
            {
                Launcher.TryOpenAsync(new Uri(e.Url));
            }
            catch (Exception ex)
            {
                ex.WriteLineIfDebuggerAttached();
            }
            e.Cancel = true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ServiceLocatorPodcast.AnalyticsService.TrackPageView(nameof(EpisodeDescriptionpage));
        }

        protected override bool OnBackButtonPressed()
        {
            ExitPage();
            return true;
        }

        void ExitPage()
        {
            Navigation.PopModalAsync();
        }

        void Handle_CloseIconTapped(object? sender, EventArgs e)
            => ExitPage();
    }
}
