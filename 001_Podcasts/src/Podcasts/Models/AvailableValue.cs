/*
 * Pairs a typed value with a display label and a shorter label, so pickers can show text while
 * holding the value behind it.
 */
namespace Podcasts.Models
{
    public abstract class AvailableValueBase
    {
        public string Label { get; set; }
        public string ShortLabel { get; set; }
    }

    public sealed class AvailableValue<T> : AvailableValueBase
    {
        public T Value { get; set; }

        public AvailableValue()
        {
        }

        public AvailableValue(T val, string label)
        {
            Label = label;
            ShortLabel = label;
            Value = val;
        }

        /// <summary>
        /// Overwrites the ShortLabel that the two-argument constructor copied from label.
        /// </summary>
        public AvailableValue(T val, string label, string shortLabel) : this(val, label)
        {
            ShortLabel = shortLabel;
        }
    }
}
