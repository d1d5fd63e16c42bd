/*
 * Label that sets its FontFamily to the FontAwesome font alias when constructed.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace Podcasts.Controls
{
    public class FALabel : Label
    {
        public FALabel()
        {
            FontFamily = "FontAwesome";
        }
    }
}
