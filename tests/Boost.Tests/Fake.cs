using System.Reflection;

namespace Boost.Tests;

/// <summary>
/// A stand-in for a wide interface held by a test: each call is recorded by member name and answered by the
/// test's handler for that name, or with the return type's default (a completed task of it for async members).
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    private readonly Dictionary<string, Func<object?[], object?>> _answers = new();

    public List<string> Calls { get; } = new();

    public static (T Instance, Fake<T> Fake) Create()
    {
        var instance = Create<T, Fake<T>>();
        return (instance, (Fake<T>)(object)instance);
    }

    public Fake<T> On(string member, Func<object?[], object?> answer)
    {
        _answers[member] = answer;
        return this;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        Calls.Add(method!.Name);
        var answer = _answers.TryGetValue(method.Name, out var on) ? on(args ?? []) : null;
        var type = method.ReturnType;
        if (type == typeof(Task)) return answer as Task ?? Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GetGenericArguments()[0];
            if (answer is Task task && type.IsInstanceOfType(task)) return task;
            var value = answer ?? (result.IsValueType ? Activator.CreateInstance(result) : null);
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result).Invoke(null, [value]);
        }
        return answer ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
    }
}
