/// <summary>
/// The macOS player settings of a build request.
/// </summary>
public class MacPlayerBuildConfig
{
    public enum XcodeBuildConfig
    {
        Debug,
        Release
    }

    public bool ServerPlayer { get; set; }
    public bool ShouldAppendBuild { get; set; }
    public string VariationFolder { get; set; }
    public string FullUnityVersion { get; set; }
    public string UnityCopyright { get; set; }
    public string BundleIdentifier { get; set; }
    public string ApplicationCategoryType { get; set; }
    public string BundleVersion { get; set; }
    public string BuildNumber { get; set; }
    public string TargetOSVersion { get; set; }
    public string CameraUsageDescription { get; set; }
    public string MicrophoneUsageDescription { get; set; }
    public string BluetoothUsageDescription { get; set; }
    public string[] SupportedURLSchemes { get; set; }
    public XcodeBuildConfig XcodeDefaultRunConfig { get; set; }
}
