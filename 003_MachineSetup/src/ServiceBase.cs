using System.ServiceProcess;
using MachineSetup.Utils;

namespace MachineSetup
{
    /// <summary>
    /// Extension methods that resolve the service by display name on every call. A null name means
    /// the service is not installed.
    /// </summary>
    public static class ServiceBase
    {
        public static bool IsServiceInstalled(this IService app)
        {
            return app.GetServiceDisplayName() != null;
        }

        /// <summary>
        /// Status is read once at construction. No refresh or wait happens here.
        /// </summary>
        public static bool IsServiceStarted(this IService app)
        {
            var serviceName = app.GetServiceDisplayName();
            if (serviceName == null) return false;
            var controller = new ServiceController(serviceName);
            return controller.Status == ServiceControllerStatus.Running;
        }

        public static bool StartService(this IService app, int secondsToTimeout = 0)
        {
            var serviceName = app.GetServiceDisplayName();
            return ServiceHelper.StartService(serviceName, secondsToTimeout);
        }

        public static bool StopService(this IService app, int secondsToTimeout = 0)
        {
            var serviceName = app.GetServiceDisplayName();
            return ServiceHelper.StopService(serviceName, secondsToTimeout);
        }
    }
}
