// Stand-in for Microsoft.Maui.Controls.Animation and the Animate/AbortAnimation/RotateTo/ScaleTo/TranslateTo
// extensions (no rendering): animations really run on the UI thread, one frame every `rate` ms during `length` ms,
// setting the animated properties; repeat and abort work; the returned tasks finish with the animation.
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.Controls;

/// <summary>
/// Empty in this stub; the MAUI interface declares BatchBegin and BatchCommit.
/// </summary>
public interface IAnimatable { }

public class Animation
{
    readonly Action<double>? _step;
    readonly double _start, _end;
    readonly Easing _easing;
    readonly List<(double Begin, double Finish, Animation Child)> _children = new();

    public Animation() : this(null, 0, 1) { }

    public Animation(Action<double>? callback, double start = 0.0, double end = 1.0, Easing? easing = null)
    {
        _step = callback;
        _start = start;
        _end = end;
        _easing = easing ?? Easing.Linear;
    }

    /// <summary>
    /// The child is stored with no range check here. MAUI's Animation.Add throws when beginAt or
    /// finishAt is outside 0 to 1, or when finishAt is not greater than beginAt.
    /// </summary>
    public void Add(double beginAt, double finishAt, Animation animation) => _children.Add((beginAt, finishAt, animation));

    public void Commit(IAnimatable owner, string name, uint rate = 16, uint length = 250, Easing? easing = null,
        Action<double, bool>? finished = null, Func<bool>? repeat = null)
        => AnimationRunner.Start(owner, name, this, rate, length, easing ?? Easing.Linear, finished, repeat);

    internal double Step(double t)
    {
        var value = _start + (_end - _start) * _easing.Ease(t);
        _step?.Invoke(value);
        foreach (var (begin, finish, child) in _children)
            child.Step(finish <= begin ? (t >= finish ? 1 : 0) : Math.Clamp((t - begin) / (finish - begin), 0, 1));
        return value;
    }
}

internal static class AnimationRunner
{
    static readonly Dictionary<(IAnimatable, string), Run> s_running = new();

    // One running animation: a timer posts its frames to the UI thread (frames do not count for UiThread.WaitIdle).
    sealed class Run(IAnimatable owner, string name, Animation animation, uint length, Easing easing, Action<double, bool>? finished, Func<bool>? repeat)
    {
        long _started = Environment.TickCount64;
        double _last;
        bool _done;
        Timer? _timer;

        public void Start(uint rate)
        {
            s_running[(owner, name)] = this;
            if (length == 0)
                Frame();
            else
                _timer = new Timer(_ => UiThread.Post(Frame, counted: false), null, rate, rate);
        }

        void Frame()
        {
            if (_done)
                return;
            var t = length == 0 ? 1 : Math.Min(1.0, (Environment.TickCount64 - _started) / (double)length);
            _last = animation.Step(easing.Ease(t));
            if (t < 1)
                return;
            if (length > 0 && repeat?.Invoke() == true)
            {
                _started = Environment.TickCount64;
                return;
            }
            End(false);
        }

        public void End(bool aborted)
        {
            if (_done)
                return;
            _done = true;
            _timer?.Dispose();
            if (s_running.TryGetValue((owner, name), out var current) && ReferenceEquals(current, this))
                s_running.Remove((owner, name));
            finished?.Invoke(_last, aborted);
        }
    }

    public static void Start(IAnimatable owner, string name, Animation animation, uint rate, uint length, Easing easing,
        Action<double, bool>? finished, Func<bool>? repeat)
    {
        void Begin()
        {
            Abort(owner, name);
            new Run(owner, name, animation, length, easing, finished, repeat).Start(Math.Max(1u, rate));
        }

        // Always on the UI thread (started if needed), so that the frames run there.
        if (UiThread.IsCurrent)
            Begin();
        else
            UiThread.Post(Begin);
    }

    public static bool Abort(IAnimatable owner, string name)
    {
        if (!s_running.TryGetValue((owner, name), out var run))
            return false;
        run.End(true);
        return true;
    }
}

public static class AnimationExtensions
{
    public static bool AbortAnimation(this IAnimatable self, string handle) => UiThread.Invoke(() => AnimationRunner.Abort(self, handle));

    public static void Animate(this IAnimatable self, string name, Action<double> callback, double start, double end, uint rate = 16,
        uint length = 250, Easing? easing = null, Action<double, bool>? finished = null, Func<bool>? repeat = null)
        => new Animation(callback, start, end, easing).Commit(self, name, rate, length, null, finished, repeat);
}

public static class ViewExtensions
{
    public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing? easing = null)
        => To(view, nameof(RotateTo), new Animation(v => view.Rotation = v, view.Rotation, rotation, easing), length);

    public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing? easing = null)
        => To(view, nameof(ScaleTo), new Animation(v => view.Scale = v, view.Scale, scale, easing), length);

    public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing? easing = null)
    {
        var animation = new Animation();
        animation.Add(0, 1, new Animation(v => view.TranslationX = v, view.TranslationX, x, easing));
        animation.Add(0, 1, new Animation(v => view.TranslationY = v, view.TranslationY, y, easing));
        return To(view, nameof(TranslateTo), animation, length);
    }

    static Task<bool> To(VisualElement view, string name, Animation animation, uint length)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        animation.Commit(view, name, 16, length, finished: (_, cancelled) => done.TrySetResult(cancelled));
        return done.Task;
    }
}
