namespace FlatOut4VR.Core;

/// <summary>What a job reports back: the exit code and the sentence to show.</summary>
internal sealed class RunResult
{
    public int Code;
    public string Message;
    /// <summary>
    /// The headless run returns Code as the process exit code; 0 means success.
    /// </summary>
    public RunResult(int code, string message) { Code = code; Message = message; }
}

/// <summary>A stop with its own exit code.</summary>
internal sealed class ApplyError(int code, string message, Exception? inner = null) : Exception(message, inner) { public int Code = code; }
