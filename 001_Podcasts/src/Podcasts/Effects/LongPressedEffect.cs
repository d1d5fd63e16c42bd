/*
 * Routing effect named Podcasts.LongPressedEffect that exposes LongPressed and Tapped events, each
 * raised with the given element as sender and empty arguments.
 */
using Microsoft.Maui.Controls;

namespace Podcasts.Effects {
	public class LongPressedEffect : RoutingEffect {
		public const string NAME = nameof(Podcasts) + "." + nameof(LongPressedEffect);
		public LongPressedEffect() : base(NAME) {}
		public event EventHandler<EventArgs> LongPressed;
		public void RaiseLongPressed(Element sender) {
			LongPressed?.Invoke(sender, EventArgs.Empty);
		}
		public event EventHandler<EventArgs> Tapped;
		public void RaiseTapped(Element sender) {
			Tapped?.Invoke(sender, EventArgs.Empty);
		}
	}
}
