/*
 * Declares an empty view type with no members of its own.
 */
using Microsoft.Maui.Controls;

namespace Podcasts.Controls
{
	public class CastButton : View {
	
	}
}
