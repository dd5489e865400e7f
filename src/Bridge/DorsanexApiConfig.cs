namespace TalvaVik.Bridge;

/// <summary>The bridge API key the REST snapshot upload sends: the same key as ApiConfig's hotlaps key.</summary>
internal static class DorsanexApiConfig
{
    public static string BridgeApiKey => ApiConfig.HotlapsApiKey;
}
