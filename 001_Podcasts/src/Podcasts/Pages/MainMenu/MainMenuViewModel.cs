using System.Collections.Generic;
using Podcasts.Infra;

namespace Podcasts.Pages.MainMenu
{
    public class MainMenuViewModel : BaseViewModel
    {
        private List<MainMenuItem> _menuItems;

        public List<MainMenuItem> MenuItems
        {
            get { return _menuItems; }
            // Only replacing the whole list goes through SetProperty; adding or removing items
            // inside the current list never reaches this setter.
            set { SetProperty(ref _menuItems, value); }
        }

        public MainMenuViewModel(List<MainMenuItem> menuItems)
        {
            // Stores the caller's list reference directly, so SetProperty is not called during
            // construction.
            _menuItems = menuItems;
        }


    }
}
