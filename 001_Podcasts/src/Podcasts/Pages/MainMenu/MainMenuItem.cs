/*
 * Holds one main-menu entry: the label, icon and click action given to the constructor, plus
 * header and top-line flags that stay false unless set.
 */
namespace Podcasts.Pages.MainMenu
{
    public class MainMenuItem
    {
        public MainMenuItem(string label, Action actionOnClick, string icon)
        {
            Label = label;
            OnClick = actionOnClick;
            Icon = icon;
        }

        public string Icon { get; set; }

        public string Label { get; set; }

        public bool IsHeader { get; set; }

        public bool DisplayTopLine { get; set; }

        public Action OnClick { get; set; }
    }
}
