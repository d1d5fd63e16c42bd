/*
 * Hooks the bottom navigation bar of a tabbed home page so that reselecting the active tab pops
 * one page from that tab's navigation stack. The stack is either a NavigationPage tab or the
 * NavigationPage detail of a FlyoutPage tab. The bar is located once, when an element is first
 * attached, by scanning two levels of the renderer's child views. After each reselect,
 * DisplayTextAndIconsOnBottomView is called behind a flag that prevents nested calls. Dispose
 * clears the listener on the bar.
 */
using System;
using Android.Content;
using Podcasts.Controls;
using Podcasts.Droid.Renderers;
using Podcasts.Helpers;
using Android.Graphics.Drawables;
using Xamarin.Forms.Platform.Android.AppCompat;
using Android.Runtime;
using Google.Android.Material.Navigation;
using Google.Android.Material.BottomNavigation;
using Xamarin.Forms;
using Android.Views;

[assembly: ExportRenderer(typeof(HomePage), typeof(HomePageRenderer))]
namespace Podcasts.Droid.Renderers
{
    public partial class HomePageRenderer : TabbedPageRenderer, Android.Runtime.IJavaObject, IDisposable,
        BottomNavigationView.IOnNavigationItemReselectedListener, NavigationBarView.IOnItemReselectedListener
    {
        /// <summary>
        /// Set in OnElementChanged to the first BottomNavigationView found, and cleared in Dispose.
        /// </summary>
        private BottomNavigationView _bottomNavigationView;
        /// <summary>
        /// Set for the duration of the DisplayTextAndIconsOnBottomView call inside the reselect
        /// handler, so a nested reselect does not call it again.
        /// </summary>
        private bool isReselecting;
        private bool _resizeApplied;
        private ColorDrawable _DarkBackBackgroundColorDrawable;
        private ColorDrawable _WhiteBackBackgroundColorDrawable;
        private bool _disposed;

        public HomePageRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// The current tab is identified by comparing the menu item's text with the current page's
        /// Title, so tabs whose titles differ from their menu text never pop.
        /// </summary>
        public void OnNavigationItemReselected(IMenuItem item)
        {
            // go back one page, if user re-selects the current tab
            if (item.TitleFormatted.ToString() == Element.CurrentPage.Title)
            {
                if (Element.CurrentPage is NavigationPage navigationPage)
                    navigationPage.Navigation.PopAsync();
                else if (Element.CurrentPage is FlyoutPage flyPage && flyPage.Detail is NavigationPage navigationPage1)
                    navigationPage1.Navigation.PopAsync();
            }

            // The flag is reset right after the call returns, so it only blocks reentry during
            // that call.
            if (isReselecting == false)
            {
                isReselecting = true;
                DisplayTextAndIconsOnBottomView();
                isReselecting = false;
            }
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<TabbedPage> e)
        {
            base.OnElementChanged(e);

            // Runs only on the first attach, when there is no old element and a new one is
            // present.
            if (e.OldElement == null && e.NewElement != null)
            {
                _bottomNavigationView = null;

                // Searches direct children and their children only, and stops at the first
                // BottomNavigationView found.
                for (int i = 0; i <= ViewGroup.ChildCount - 1; i++)
                {
                    var view = ViewGroup.GetChildAt(i);

                    if (view is ViewGroup viewGroup)
                    {
                        for (int j = 0; j <= viewGroup.ChildCount - 1; j++)
                        {
                            var v = viewGroup.GetChildAt(j);

                            if (v is BottomNavigationView bottomNavView)
                            {
                                bottomNavView.SetOnNavigationItemReselectedListener(this);
                                _resizeApplied = _bottomNavigationView == bottomNavView;
                                _bottomNavigationView = bottomNavView;
                                break;
                            }
                        }
                    }

                    if (_bottomNavigationView != null)
                        break;
                }

                // Runs after the search, whether or not a bar was found.
                DisplayTextAndIconsOnBottomView();
            }
        }

        /// <summary>
        /// Removing the listener drops the native bar's reference to this renderer. Any exception
        /// is passed to WriteLineIfDebuggerAttached and swallowed, so base disposal always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;

                if (_bottomNavigationView != null)
                {
                    try
                    {
                        _bottomNavigationView.SetOnNavigationItemReselectedListener(null);
                        _bottomNavigationView = null;
                    }
                    catch (Exception e)
                    {
                        e.WriteLineIfDebuggerAttached();
                    }
                }
            }

            base.Dispose(disposing);
        }
    }
}
