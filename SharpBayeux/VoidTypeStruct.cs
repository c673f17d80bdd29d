namespace SharpBayeux
{
    public static partial class TaskExtensions
    {
        /// <summary>
        /// The result type of a TaskCompletionSource that only completes or fails.
        /// </summary>
        internal struct VoidTypeStruct
        {
        }
    }
}
