/*
 * Gives late-bound access to the IBKR API assembly. It loads the assembly from a path, resolves
 * its dependencies, finds and calls public instance methods by name and argument count, and reads
 * and writes properties. It strips TargetInvocationException wrappers so callers see the API's own
 * exceptions. Method lookups are cached in a concurrent dictionary, and resolver state sits behind
 * a lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace BrasaZo;

internal static class ReflectionUtil
{
    /// <summary>
    /// Keyed by type, name and requested argument count; only successful lookups are stored, so a
    /// missing method is searched again on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type Type, string Name, int ParameterCount), MethodInfo> Methods = new();
    private static readonly object ResolverGate = new();
    private static bool ResolverRegistered;
    private static string? RegisteredApiDir;

    /// <summary>
    /// An exact parameter count wins at once. Otherwise the overload with the fewest parameters
    /// whose extra ones are all optional is chosen: asked for Foo with 2, given Foo(a, b, c = 0)
    /// and Foo(a, b, c = 0, d = 0), it picks the first. Parameter types are not compared, so among
    /// same-count overloads the first one GetMethods yields wins.
    /// </summary>
    internal static MethodInfo? Method(Type? type, string name, int parameterCount)
    {
        if (type is null)
            return null;

        var key = (type, name, parameterCount);
        if (Methods.TryGetValue(key, out var cached))
            return cached;

        MethodInfo? fallback = null;
        foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                continue;

            var parameters = method.GetParameters();
            if (parameters.Length == parameterCount)
            {
                Methods.TryAdd(key, method);
                return method;
            }

            if (parameters.Length >= parameterCount)
            {
                var extraParametersAreOptional = true;
                for (var i = parameterCount; i < parameters.Length; i++)
                {
                    if (!parameters[i].IsOptional)
                    {
                        extraParametersAreOptional = false;
                        break;
                    }
                }

                if (extraParametersAreOptional &&
                    (fallback is null || parameters.Length < fallback.GetParameters().Length))
                {
                    fallback = method;
                }
            }
        }

        if (fallback is not null)
            Methods.TryAdd(key, fallback);

        return fallback;
    }

    internal static object? Invoke(object target, string name, params object?[]? args)
    {
        if (target is null)
            throw new InvalidOperationException("Missing target for " + name + ".");

        var method = Method(target.GetType(), name, args?.Length ?? 0);
        if (method is null)
            throw new MissingMethodException(target.GetType().FullName, name + "/" + (args?.Length ?? 0));

        try
        {
            // MethodInfo.Invoke needs an entry for every parameter. Trailing optional ones are
            // padded with Type.Missing so reflection uses their declared defaults.
            var parameterCount = method.GetParameters().Length;
            if (parameterCount > (args?.Length ?? 0))
            {
                var expanded = new object?[parameterCount];
                var count = args?.Length ?? 0;
                if (count > 0)
                    Array.Copy(args!, expanded, count);
                for (var i = count; i < parameterCount; i++)
                    expanded[i] = Type.Missing;
                args = expanded;
            }

            return method.Invoke(target, args);
        }
        catch (TargetInvocationException ex)
        {
            // Rethrows the inner exception with its original stack trace; the following throw runs
            // only when there is no inner exception.
            ThrowInner(ex);
            throw;
        }
    }

    /// <summary>
    /// Logs the unwrapped message to stderr and returns false, so a failed call does not propagate.
    /// </summary>
    internal static bool TryInvoke(object target, string name, params object?[]? args)
    {
        try
        {
            Invoke(target, name, args);
            return true;
        }
        catch (Exception ex)
        {
            var message = "IBApi call failed " + name + ": " + RootMessage(ex);
            Console.Error.WriteLine(message);
            return false;
        }
    }

    /// <summary>
    /// Property names match case-insensitively; a null target or a missing property yields null.
    /// </summary>
    internal static object? Property(object? target, string name)
    {
        if (target is null)
            return null;

        var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        return property?.GetValue(target);
    }

    /// <summary>
    /// A missing or read-only property is ignored silently; only an exception thrown by the setter
    /// surfaces, unwrapped.
    /// </summary>
    internal static void SetProperty(object? target, string name, object? value)
    {
        if (target is null)
            return;

        var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (property is null || !property.CanWrite)
            return;

        try
        {
            property.SetValue(target, value);
        }
        catch (TargetInvocationException ex)
        {
            ThrowInner(ex);
            throw;
        }
    }

    /// <summary>
    /// Builds an empty List&lt;IBApi.TagValue&gt; without a compile-time reference; returns null
    /// when the assembly has no such type.
    /// </summary>
    internal static object? EmptyTagValueList(Assembly apiAssembly)
    {
        var tagValueType = apiAssembly.GetType("IBApi.TagValue", throwOnError: false);
        if (tagValueType is null)
            return null;

        var listType = typeof(System.Collections.Generic.List<>).MakeGenericType(tagValueType);
        return Activator.CreateInstance(listType);
    }

    internal static string RootMessage(Exception ex)
    {
        var root = RootException(ex);
        return root?.Message ?? string.Empty;
    }

    /// <summary>
    /// Peels nested TargetInvocationException layers until it reaches another exception type or a
    /// layer with no inner exception.
    /// </summary>
    internal static Exception RootException(Exception ex)
    {
        while (ex is TargetInvocationException && ex.InnerException is not null)
            ex = ex.InnerException;
        return ex;
    }

    private static void ThrowInner(TargetInvocationException ex)
    {
        if (ex is not null && ex.InnerException is not null)
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
    }

    internal static Assembly LoadAssembly(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new FileNotFoundException(
                "IBKR C# API DLL was not found. Pass --ibapi C:\\path\\CSharpAPI.dll, " +
                "pass --ibapi C:\\path\\IBApi.dll, or copy the DLL next to BrasaZo.IbkrBridge.exe.",
                path);
        }

        RegisterAssemblyResolver(path);
        return Assembly.LoadFrom(path);
    }

    /// <summary>
    /// Each call records the latest API folder, but the AssemblyResolve handler is attached only
    /// once. Later loads therefore redirect the existing handler rather than stacking new ones.
    /// </summary>
    private static void RegisterAssemblyResolver(string apiPath)
    {
        var apiDir = Path.GetDirectoryName(apiPath);
        lock (ResolverGate)
        {
            RegisteredApiDir = apiDir;
            if (ResolverRegistered)
                return;

            ResolverRegistered = true;
        }

        // The AppDomain event is hooked so dependencies of the API DLL resolve from the same
        // folder.
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) => ResolveAssembly(args.Name);
    }

    /// <summary>
    /// The runtime calls this for assemblies it cannot find. It tries the API folder, the
    /// application folder, its IBApi subfolder, then a fixed list of default API build folders,
    /// loading the first file that matches the assembly's simple name. Returning null lets the load
    /// fail as usual.
    /// </summary>
    private static Assembly? ResolveAssembly(string fullName)
    {
        string simpleName;
        try
        {
            simpleName = new AssemblyName(fullName).Name + ".dll";
        }
        catch
        {
            return null;
        }

        string? apiDir;
        lock (ResolverGate)
            apiDir = RegisteredApiDir;

        var candidates = new[]
        {
            apiDir,
            AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, "IBApi"),
            @"C:\TWS API\source\CSharpClient\client\bin\Release\net8.0",
            @"C:\TWS API\source\CSharpClient\client\bin\Release\net6.0",
            @"C:\TWS API\source\CSharpClient\client\bin\Release",
            @"C:\TWS API\source\CSharpClient\client\bin\Release\net48"
        };

        foreach (var dir in candidates)
        {
            if (string.IsNullOrWhiteSpace(dir))
                continue;

            var candidatePath = Path.Combine(dir, simpleName);
            if (File.Exists(candidatePath))
                return Assembly.LoadFrom(candidatePath);
        }

        return null;
    }
}
