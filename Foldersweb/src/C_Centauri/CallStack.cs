/*
 * Returns the caller's method name, its parameter names, or a stack trace starting at the caller;
 * frame 1 skips the helper itself, and NoInlining keeps that frame from shifting to the caller's
 * caller.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace C_Centauri;

/// <summary>
/// The method that calls these, for log messages.
/// </summary>
public static class CallStack
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static string Name() => new StackFrame(1).GetMethod()?.Name ?? string.Empty;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static IEnumerable<string> Params() => new StackFrame(1).GetMethod()?.GetParameters().Select(parameter => parameter.Name) ?? Enumerable.Empty<string>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static string StackTrace() => new StackTrace(1, true).ToString();
}
