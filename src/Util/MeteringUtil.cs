/*
 * Sends a fire-and-forget usage tag built as "PTTrace_" plus the action's enum name, for example
 * "PTTrace_Dependents".
 */
using ApiV3DataAdaptor.Metering;

namespace Talrotro.OfficeTools.Audit.Util
{
    public class MeteringUtil
    {
        public static void SendMeteringTail(MeteringAction meteringAction)
        {
            ToolMetering.SendMeteringTailAsync("PTTrace_" + meteringAction.ToString());
        }

        public enum MeteringAction
        {
            Precendents,
            Dependents,
            ShowValues,
            CellNavigate,
            Name,
            Comment
        }
    }
}
