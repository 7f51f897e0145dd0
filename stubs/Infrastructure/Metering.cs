// Plain stand-in for the vendor's metering service: each event goes to the trace, nothing to the
// network.
using System.Diagnostics;

namespace ApiV3DataAdaptor.Metering
{
    public static class ToolMetering
    {
        public static void SendMeteringTailAsync(string action)
        {
            Trace.WriteLine(action, "Metering");
        }

        public static void MeterPowerToolsFeature(string feature)
        {
            Trace.WriteLine(feature, "Metering");
        }
    }
}
