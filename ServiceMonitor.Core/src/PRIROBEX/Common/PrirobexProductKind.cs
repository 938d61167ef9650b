namespace PRIROBEX.Common;

/// <summary>
/// What kind of thing a product is: a <see cref="Service"/>, a <see cref="DesktopApp"/>
/// or a standalone <see cref="Tool"/>.
/// </summary>
public static class PrirobexProductKind
{
    /// <summary>
    /// These exact lowercase strings are the values callers compare against.
    /// </summary>
    public const string Service = "service";
    public const string DesktopApp = "desktop-app";
    public const string Tool = "tool";
}
