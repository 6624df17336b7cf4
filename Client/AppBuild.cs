/// <summary>
/// Holds the client build version as a compile-time string constant.
/// </summary>
internal static class AppBuild {
    public const string Version = "0.8.23";
}
