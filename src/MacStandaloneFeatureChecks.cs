/*
 * Reports features whose use needs a usage description that the Mac player settings leave empty.
 * Each Feature pairs an engine type name with the message to show.
 */
using PlayerBuildProgramLibrary;
using System.Collections.Generic;

class MacStandaloneFeatureChecks : FeatureChecks
{
    private MacPlayerBuildConfig m_Config;

    public MacStandaloneFeatureChecks(MacPlayerBuildConfig config)
    {
        m_Config = config;
    }

    public override IEnumerable<Feature> Features
    {
        get
        {
            // The two checks are independent, so both features can be yielded.
            if (string.IsNullOrEmpty(m_Config.CameraUsageDescription))
                yield return new Feature("UnityEngine.WebCamTexture", "WebCamTexture class is used but Camera Usage Description is empty in Player Settings.");
            if (string.IsNullOrEmpty(m_Config.MicrophoneUsageDescription))
                yield return new Feature("UnityEngine.Microphone", "Microphone class is used but Microphone Usage Description is empty in Player Settings.");
        }
    }
}
