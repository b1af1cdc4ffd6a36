namespace Boost.Deployment;

/// <summary>The cloud API's reply envelope: <c>{success, data, message}</c>.</summary>
public sealed class ApiEnvelope<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? Message { get; set; }
}
