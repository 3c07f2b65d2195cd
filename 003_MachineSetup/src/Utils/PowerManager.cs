using System;
using System.Text.RegularExpressions;

namespace MachineSetup.Utils
{
    /// <summary>
    /// The active power plan, through Windows' powercfg.
    /// </summary>
    public class PowerManager
    {
        private const string HighPerformancePlan = "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c";

        public bool IsMaximumPerformanceActive()
        {
            if (OsUtils.RunTool("powercfg", "/getactivescheme", out var output) != 0)
                throw new InvalidOperationException(output);

            var scheme = Regex.Match(output, "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}");
            return string.Equals(scheme.Value, HighPerformancePlan, StringComparison.OrdinalIgnoreCase);
        }

        public void SetMaximumPerformancePlanActive()
        {
            if (OsUtils.RunTool("powercfg", "/setactive " + HighPerformancePlan, out var output) != 0)
                throw new InvalidOperationException(output);
        }
    }
}
