namespace ServiceMonitor.Core;

/// <summary>The outcome of one install action, with readable lines for the operator.</summary>
public sealed record ActionResult(bool Succeeded, IReadOnlyList<string> Lines)
{
    /// <summary>The lines joined into one text.</summary>
    public string Text => string.Join(Environment.NewLine, Lines);

    public static ActionResult Ok(params string[] lines) => new(true, lines);

    public static ActionResult Fail(params string[] lines) => new(false, lines);
}
