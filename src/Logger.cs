using System;

namespace AccessibleGameControls;

/// <summary>
/// Thin facade that lets code scattered across AccessibleGameControls report problems
/// through the same centralized logger as the rest of the app.
/// </summary>
public static class Logger
{
    /// <summary>
    /// Every call is passed on to Services.Logger, so this class adds no behaviour of its own.
    /// </summary>
    public static void Info(string message) => Services.Logger.Info(message);
    public static void Warn(string message) => Services.Logger.Warn(message);
    public static void Error(string message) => Services.Logger.Error(message);
    /// <summary>
    /// The context defaults to empty, so a caller may log just the exception.
    /// </summary>
    public static void Error(Exception ex, string context = "") => Services.Logger.Error(ex, context);
}
