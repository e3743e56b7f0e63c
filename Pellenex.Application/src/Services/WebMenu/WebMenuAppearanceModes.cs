namespace Pellenex.Application.Services.WebMenu;

// Modo de aparência do card do parceiro.
public static class WebMenuAppearanceModes
{
    public const string Default = "default";
    public const string Design = "design";
    public const string Preset = "preset";

    /// <summary>
    /// Exact, case-sensitive match; null or "Default" returns false.
    /// </summary>
    public static bool IsValid(string mode) =>
        mode is Default or Design or Preset;
}
