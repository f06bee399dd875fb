// Replacement of the SIPSorcery library for this project: the logger factory the library logs through.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery;

/// <summary>Holds the factory whose loggers receive the library's warnings and errors.</summary>
public static class LogFactory
{
    private static ILoggerFactory _factory = NullLoggerFactory.Instance;

    public static void Set(ILoggerFactory factory) => _factory = factory ?? NullLoggerFactory.Instance;

    /// <summary>A logger whose category is the full name of <typeparamref name="T"/>.</summary>
    internal static ILogger CreateLogger<T>() => _factory.CreateLogger(typeof(T).FullName!);
}
