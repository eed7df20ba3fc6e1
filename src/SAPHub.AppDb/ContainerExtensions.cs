/*
 * Registers the open generic repository and AppData in a Simple Injector container with scoped
 * lifetime, giving one instance per scope; returning options lets calls chain.
 */
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;

namespace SAPHub.AppDb;

public static class ContainerExtensions
{
    public static SimpleInjectorAddOptions RegisterAppData(this SimpleInjectorAddOptions options)
    {
        options.Container.Register(typeof(IAppDataRepository<>), typeof(AppDataRepository<>), Lifestyle.Scoped);
        options.Container.Register<IAppData, AppData>(Lifestyle.Scoped);
        return options;
    }
}
