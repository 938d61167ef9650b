using System.Reflection;

namespace ServiceMonitor.Core;

/// <summary>
/// Constants that must be identical across the solution.
/// </summary>
public static class ProductInfo
{
    /// <summary>Product id.</summary>
    public const string Id = "ServiceMonitor";

    /// <summary>How the product appears in Apps &amp; features and the UI title bars.</summary>
    public const string Name = "PRIROBEX Service Monitor";

    /// <summary>Short product code.</summary>
    public const string ShortCode = "SSM";

    /// <summary>
    /// Like every const here, this text is compiled into each assembly that references it. Changing
    /// it therefore needs all of those projects rebuilt, or they will keep showing the old wording.
    /// </summary>
    public const string Description =
        "Monitors selected Windows services, restarts them after a crash and sends email alerts.";

    /// <summary>The Windows service's registered name.</summary>
    public const string ServiceName = "PRIROBEXServiceMonitor";

    /// <summary>The Windows service's display name.</summary>
    public const string ServiceDisplayName = "PRIROBEX Service Monitor";

    /// <summary>File name of the Windows service's executable.</summary>
    public const string ServiceExeName = "ServiceMonitor.Service.exe";

    /// <summary>File name of the UI executable.</summary>
    public const string UiExeName = "ServiceMonitor.UI.exe";

    /// <summary>
    /// Folder that holds this product's data; the same as <see cref="ConfigStore.DataDirectory"/>.
    /// </summary>
    public static string DataFolder => ConfigStore.DataDirectory;

    /// <summary>
    /// The assembly's version as shown to the operator, or <c>unknown</c>.
    /// </summary>
    public static string Version => AppVersion.OfAssembly(typeof(ProductInfo).Assembly) ?? "unknown";
}
