/*
 * Routes SIPSorcery logging into one string callback. The factory creates a SipSorceryLogger per
 * category, all sharing that callback, and each logger drops anything below Warning.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Alsanex.Services;

/// <summary>
/// Factory que SIPSorcery utiliza para crear loggers.
/// Redirigimos todos a nuestro logger.
/// </summary>
public class SipSorceryLoggerFactory : ILoggerFactory
{
    private readonly System.Action<string> _logAction;

    public SipSorceryLoggerFactory(System.Action<string> logAction)
    {
        _logAction = logAction;
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new SipSorceryLogger(_logAction, categoryName);
    }

    /// <summary>
    /// Providers are ignored and nothing is released; all output goes through the callback.
    /// </summary>
    public void AddProvider(ILoggerProvider provider) { }
    public void Dispose() { }
}

/// <summary>
/// Logger básico para SIPSorcery que escribe avisos y errores al log central.
/// </summary>
public class SipSorceryLogger : ILogger
{
    private readonly System.Action<string> _logAction;
    private readonly string _category;

    public SipSorceryLogger(System.Action<string> logAction, string category)
    {
        _logAction = logAction;
        _category = category;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        
        // Keeps the text after the last dot: 'SIPSorcery.SIP.SIPTransport' becomes 'SIPTransport';
        // a name without dots is kept whole.
        var categoryShort = _category.Contains('.') ? _category.Substring(_category.LastIndexOf('.') + 1) : _category;
        var message = formatter(state, exception);
        
        _logAction($"[SIPSorcery:{categoryShort}] {logLevel}: {message}");
        
        // An exception adds two more lines, its type with message and its stack trace; inner
        // exceptions are not written.
        if (exception != null)
        {
            _logAction($"[SIPSorcery:{categoryShort}] Exception: {exception.GetType().Name}: {exception.Message}");
            _logAction($"[SIPSorcery:{categoryShort}] Stack: {exception.StackTrace}");
        }
    }
}
