// Stand-in for the host's IL2CPP build logic: the settings and the toolchain each architecture is built with.
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Api
{
    public class EnvironmentData
    {
    }
}

namespace Unity.IL2CPP.Bee
{
    public class Il2CppConfig
    {
        public bool GenerateUsymFile { get; set; }
        public bool CreateSymbolFiles { get; set; }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public abstract class PlatformBuildLogic
    {
        public abstract ToolChain ToolChainFor(Architecture architecture);
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.MacOSX
{
    public class MacOSXBuildLogic : BuildLogic.PlatformBuildLogic
    {
        public MacOSXBuildLogic(EnvironmentData data)
        {
        }

        public override ToolChain ToolChainFor(Architecture architecture) => new() { Architecture = architecture, Sdk = new XcodeSdk() };
    }
}
