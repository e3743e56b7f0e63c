namespace Pellenex.Api.Bootstrap;

/// <summary>Uç noktaların kullandığı yetki politikası adları.</summary>
public static class PolicyNames
{
    /// <summary>Manager ve Admin rolleri.</summary>
    public const string Management = "Management";
}
