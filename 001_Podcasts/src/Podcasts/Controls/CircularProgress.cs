/*
 * Shows a filled pie slice for a positive progress value. At zero or below it shows a quarter
 * slice that spins until progress turns positive. Changes to Progress, IsLoaded or IsVisible, and
 * the Loaded event, all lead to one state check that either draws or stops the spin. The _rotate
 * flag and a task completion source are shared between the spin loop and the stop path; the stop
 * path completes the source to end the loop's wait.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Podcasts.Helpers.Helpers;

namespace Podcasts.Controls {
	public class CircularProgress : GraphicsView {
		public static readonly BindableProperty ProgressProperty = BindableProperty.Create(
			nameof(Progress),
			typeof(int),
			typeof(CircularProgress),
			default(int),
			BindingMode.OneWay);

		private bool _rotate;
		private TaskCompletionSource<bool> _startRotationLoopTaskCompletionSource;
		/// <summary>
		/// Cached 25 percent slice, shared by every instance, used for the spinner image and for a
		/// real progress of 25.
		/// </summary>
		private static readonly CircleDrawable _CircleDrawable25 = new(25);
		
		class CircleDrawable : IDrawable {
			static readonly Color _MainColor = Color.FromArgb("FFFFA718");
			int Progress { get; }

			public CircleDrawable(int progress) {
				Progress = progress;
			}

			public void Draw(ICanvas canvas, RectF dirtyRect) {
				using var _ = new PerfMonitor("Draw CircleDrawable");
				const bool clockwise = true;
				// Exactly 100 takes the full-circle branch; 0 or below draws nothing, which leaves
				// an empty canvas.
				var drawAllCircle = Progress == 100;

				var filledPercentage = (float)Progress / 100;
				var centerX = dirtyRect.Width / 2;
				var centerY = dirtyRect.Height / 2;
				var radius = dirtyRect.Width / 2;
				const double startAngleInDegrees = 90;
				// The arc runs backwards from 90 degrees by the filled share of 360: Progress 25
				// gives 0.25 * 360 = 90, so the arc ends at 0, a quarter slice.
				var endAngleInDegrees = startAngleInDegrees - Math.Round(filledPercentage * 360, digits: 1);

				canvas.SaveState();
				canvas.StrokeSize = 0;
				canvas.FillColor = _MainColor;

				if (drawAllCircle) {
					canvas.FillColor = _MainColor;
					canvas.FillCircle(centerX, centerY, radius);
					
					canvas.StrokeColor = _MainColor;
					canvas.DrawCircle(centerX, centerY, radius);
				}
				else if (Progress > 0) {
					using var path = new PathF();
					path.MoveTo(centerX, centerY);
					path.AddArc(centerX - radius, centerY - radius, radius * 2, radius * 2, (float)startAngleInDegrees, (float)endAngleInDegrees, clockwise);
					
					canvas.FillColor = _MainColor;
					canvas.FillPath(path);
				}
				
				canvas.RestoreState();
			}
		}

		static void OnProgressChanged(BindableObject bindable, object oldValue, object newValue) {
			((CircularProgress) bindable).OnProgressChanged(oldValue, newValue);
		}

		void OnProgressChanged(object oldValue, object newValue) {
			UpdateChart((int)newValue);
		}

		public int Progress {
			get => (int)GetValue(ProgressProperty);
			set => SetValue(ProgressProperty, value);
		}

		public CircularProgress() {
			InputTransparent = true;
			Loaded += OnLoaded;
		}

		void OnLoaded(object sender, EventArgs e) {
			ManageViewBasedOnCurrentState();
		}

		protected override void OnPropertyChanged([CallerMemberName] string propertyName = null) {
			base.OnPropertyChanged(propertyName);
			// IsLoaded and IsVisible are watched too, so hiding or unloading the view stops the
			// spin, and showing it again redraws.
			if (propertyName is nameof(Progress) or nameof(IsLoaded) or nameof(IsVisible)) {
				ManageViewBasedOnCurrentState();
			}
		}

		void ManageViewBasedOnCurrentState() {
			if (IsLoaded && IsVisible) {
				UpdateChart(Progress);
			}
			else {
				// Stop the rotation
				StopRotation();
			}
		}

		void StopRotation() {
			if (!_rotate) {
				return;
			}

			// Rounds up to the next full turn so the spinner settles upright: a Rotation of 450
			// gives ceil(1.25) * 360 = 720, reached over 200 ms.
			var currentVirtualPositionForCompleteRotation = Math.Ceiling(Rotation / 360) * 360;

			this.RotateTo(currentVirtualPositionForCompleteRotation, length: 200, Easing.Linear);

			_rotate = false;

			// Clearing _rotate ends the animation's repeat callback, and completing the source
			// releases the await in StartRotationLoop.
			_startRotationLoopTaskCompletionSource?.TrySetResult(true);
			_startRotationLoopTaskCompletionSource = null;

			this.AbortAnimation("rotation");
		}

		async Task UpdateChart(int progress) {
			// Progress = 0 : Rotate
			// Progress in others cases : Draw
			if (progress <= 0) {
				if (! _rotate) {
					_rotate = true;
					StartRotationLoop();
				}
			}
			else {
				// Captured before StopRotation clears the flag, so the code knows whether to wait
				// out the 200 ms settle animation.
				var isRotating = _rotate;
				StopRotation();
				
				// If it was in rotating state, we need to wait for the rotation to stop
				if (isRotating) {
					// Wait for current animation to stop
					await Task.Delay(200);
				}
				
				// Check if we still need to draw the progress
				if (Progress == progress) {
					// Progress may have changed during the delay; drawing only when it still
					// matches keeps a stale value from replacing the newer one.
					DrawChart(progress);
				}
			}
		}
		
		void DrawChart(int progress) {
			Drawable = progress == 25 ? _CircleDrawable25 : new CircleDrawable(progress);
		}

		async Task StartRotationLoop() {
			DrawChart(25);
			
			// Polls every 25 ms until the view loads or the spin is cancelled.
			while (_rotate && ! IsLoaded) {
				await Task.Delay(25);
			}

			// Let's rotate if needed
			if (_rotate && IsLoaded) {
				// Set a new _startRotationLoopTaskCompletionSource in case the previous one was cancelled
				_startRotationLoopTaskCompletionSource = new TaskCompletionSource<bool>();
				
				// One full turn every 900 ms, repeated while _rotate is true; finishing completes
				// the source so the await below returns.
				new Animation(v => Rotation = v, Rotation, Rotation + 360, Easing.Linear).Commit(this, "rotation", 16, 900, repeat: () => _rotate, finished: (_, _) => {
					_startRotationLoopTaskCompletionSource?.TrySetResult(true);
				});
				
				await _startRotationLoopTaskCompletionSource.Task;
			}

			// Last rotation to get back to default position
			if (!IsLoaded) {
				// If the loop ended because the view unloaded, the rotation snaps back to zero
				// almost at once.
				this.RotateTo(0, 1);
			}
		}
	}
}
