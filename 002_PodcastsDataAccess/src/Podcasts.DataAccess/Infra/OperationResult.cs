/*
 * Wraps a single query result value. The non-generic form fixes the value to bool and keeps shared
 * True and False instances.
 */
namespace Podcasts.DataAccess.Infra
{
    public class OperationResult : OperationResult<bool>
    {
        internal static readonly OperationResult True = new OperationResult { Result = true };
        internal static readonly OperationResult False = new OperationResult { Result = false };

        /// <summary>
        /// Hides the inherited From, so OperationResult.From infers any T instead of being bound to
        /// bool.
        /// </summary>
        internal new static OperationResult<T> From<T>( T value )
        {
            return new OperationResult<T>
                   {
                       Result = value
                   };
        }
    }

    public class OperationResult<T>
    {
        public T Result { get; set; }

        internal static OperationResult<T> From(T value)
        {
            return new OperationResult<T>
                   {
                       Result = value
                   };
        }
    }
}
