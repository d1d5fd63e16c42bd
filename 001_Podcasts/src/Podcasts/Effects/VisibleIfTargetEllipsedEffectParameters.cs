/*
 * Defines two attached properties, a target Label and a triggering text, plus a routing effect
 * with no members named Podcasts.VisibleIfTargetEllipsedEffect. Setting either property on a view
 * rebuilds the effect there, so a fresh instance is attached after each change.
 */
using System.Linq;
using Microsoft.Maui.Controls;

namespace Podcasts.Effects {
	public class VisibleIfTargetEllipsedEffectParameters {
		/// <summary>
		/// Default null; any change of value, including back to null, triggers a refresh.
		/// </summary>
		public static readonly BindableProperty TargetProperty = BindableProperty.CreateAttached(
			propertyName: "Target",
			returnType: typeof(Label),
			declaringType: typeof(VisibleIfTargetEllipsedEffectParameters),
			defaultValue: null,
			propertyChanged: OnTargetChanged);
		
		public static Label GetTarget(BindableObject view) {
			return (Label) view.GetValue(TargetProperty);
		}

		public static void SetTarget(BindableObject view, Label value) {
			view.SetValue(TargetProperty, value);
		}

		static void OnTargetChanged(BindableObject bindable, object oldValue, object newValue) {
			RefreshEffect(bindable as View);
		}
		
		public static readonly BindableProperty TriggeringTextProperty = BindableProperty.CreateAttached(
			propertyName: "TriggeringText",
			returnType: typeof(string),
			declaringType: typeof(VisibleIfTargetEllipsedEffectParameters),
			defaultValue: null,
			propertyChanged: OnTriggeringTextChanged);

		public static string GetTriggeringText(BindableObject view) {
			return (string) view.GetValue(TriggeringTextProperty);
		}

		public static void SetTriggeringText(BindableObject view, string value) {
			view.SetValue(TriggeringTextProperty, value);
		}

		static void OnTriggeringTextChanged(BindableObject bindable, object oldValue, object newValue) {
			RefreshEffect(bindable as View);
		}

		/// <summary>
		/// A bindable that isn't a View gives null from the cast and is ignored.
		/// </summary>
		static void RefreshEffect(View view) {
			if (view == null) {
				return;
			}

			// Only the first matching effect is removed; because each refresh removes one and adds
			// one, a view that only gains the effect here keeps a single instance.
			var oldEffect = view.Effects.FirstOrDefault(e => e is VisibleIfTargetEllipsedEffect);
			if (oldEffect != null) {
				view.Effects.Remove(oldEffect);
			}

			view.Effects.Add(new VisibleIfTargetEllipsedEffect());
		}
	}

	public class VisibleIfTargetEllipsedEffect : RoutingEffect {
		public const string NAME = nameof(Podcasts) + "." + nameof(VisibleIfTargetEllipsedEffect);
		public VisibleIfTargetEllipsedEffect() : base(NAME) {
		}
		
	}
}
