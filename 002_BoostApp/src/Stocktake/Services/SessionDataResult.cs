#nullable enable

namespace Boost.App.Stocktake.Services
{
    /// <summary>
    /// Result of reading one management-API data collection. A failure carries a
    /// message for the operator instead of an empty list: an unreachable API must not
    /// surface as "no records" on a zero-state screen (v84 treats the same case as a
    /// fetch failure for session discovery).
    /// </summary>
    public sealed class SessionDataResult<T>
    {
        public bool Success { get; init; }
        public string? UserMessage { get; init; }
        /// <summary>
        /// Failed leaves Data as the empty default. Callers should check Success rather than treat
        /// an empty list as "no records".
        /// </summary>
        public List<T> Data { get; init; } = new List<T>();

        public static SessionDataResult<T> Ok(List<T> data)
        {
            return new SessionDataResult<T> { Success = true, Data = data };
        }

        public static SessionDataResult<T> Failed(string userMessage)
        {
            return new SessionDataResult<T> { Success = false, UserMessage = userMessage };
        }
    }
}
