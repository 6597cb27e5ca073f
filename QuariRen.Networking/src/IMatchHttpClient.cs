/*
 * Declares a cancellable, asynchronous contract for sending a JSON body to a relative path with a
 * given method, along with a failure classification.
 */
namespace QuariRen.Networking
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// None is the first member, so an uninitialized value reads as no failure.
    /// </summary>
    public enum MatchHttpFailure
    {
        None,
        Unavailable,
        Canceled
    }

    /// <summary>
    /// Descriptor for match HTTP operations.
    /// </summary>
    public interface IMatchHttpClient
    {
        long Generation { get; }
        bool IsAuthenticated { get; }
        long OwnOwner { get; }

        Task<MatchHttpResponse> SendAsync(
            string relativePath,
            string method,
            string json,
            CancellationToken cancellation);
    }
}
