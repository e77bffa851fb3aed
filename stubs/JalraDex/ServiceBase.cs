// Stand-in, compiled in only off Windows: Mono's ServiceBase.RequestAdditionalTime throws
// NotImplementedException, which would end BrokerService.OnStop before it stops anything. The
// stand-in service control manager (stubs/win32.c) gives a stopping service all the time it
// takes, so there is no wait hint to extend.
namespace JalraDex {
    internal abstract class ServiceBase : System.ServiceProcess.ServiceBase {
        protected new void RequestAdditionalTime(int milliseconds) { }
    }
}
