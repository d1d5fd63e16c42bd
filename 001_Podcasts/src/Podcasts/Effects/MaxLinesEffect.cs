/*
 * Routing effect named Podcasts.MaxLinesEffect that carries a settable MaxLines count, default
 * zero.
 */
using Microsoft.Maui.Controls;

namespace Podcasts.Effects {
	public class MaxLinesEffect : RoutingEffect {
		public const string NAME = nameof(Podcasts) + "." + nameof(MaxLinesEffect);
		public int MaxLines {get; set;}
		public MaxLinesEffect() : base(NAME) {}
	}
}
