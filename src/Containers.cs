/*
 * Groups the snap-in's services into container classes: each constructor registers factory lambdas
 * or methods with an ILiteContainer and exposes the returned Func delegates as properties, so
 * callers get objects by invoking a delegate rather than holding an instance.
 * StartupEnvironmentContainer creates and owns its own container, building the
 * LoggerEventsContainer and the Kernel.log support logger in it. MmcConsoleContainer works in a
 * container it is handed, builds CommonContainer with the string-resource factory, and reuses the
 * startup container's logger delegate for configuration and life-cycle logging. The ScopeNode
 * providers read their display names through CommonContainer, so it is assigned first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Windows;
using Common.Containers;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Security;
using Enterprise.Common.Threads;
using Enterprise.Configuration;
using Enterprise.Configuration.Persistence.EventHandlers;
using Enterprise.Ui.Mmc;
using Enterprise.Ui.Mmc.HelpPresenting;
using Kse.Containers.Events;
using Microsoft.ManagementConsole;
using Resources.Strings;

namespace Common.Containers
{
    public class CommonContainer
    {
        public CommonContainer(ILiteContainer container, IResourceProviderFactory resourceProviderFactory)
        {
            // The factory's CreateResourceProvider method is registered as the provider itself, so
            // no resource provider is built in this constructor.
            ResourceProvider = container.RegisterProvider(resourceProviderFactory.CreateResourceProvider);
        }

        public Func<IResourceProvider> ResourceProvider { get; }
    }
}

namespace Kse.Containers
{
    public sealed class StartupEnvironmentContainer : IDisposable
    {
        private readonly ILiteContainer _container;

        public StartupEnvironmentContainer(
            ILiteContainerFactory factory, Func<ILiteContainer, LoggerEventsContainer> createLoggerEventsContainer, bool completeRegistration)
        {
            // The container is created and owned here; Dispose passes straight on to it.
            _container = factory.CreateContainer("StartupEnvironmentContainer");
            // The delegate receives this same container, so the logger-event registrations land
            // beside the support logger.
            LoggerEventsContainer = createLoggerEventsContainer(_container);
            // Kernel.log is placed in the folder of the assembly that defines this class; the
            // logger is only constructed when the container calls this lambda.
            SupportInformationLogger = _container.RegisterProvider(
                () => new SupportInformationLogger(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Kernel.log")));
            // When completeRegistration is false, OnProvidersRegistrationIsComplete is not called
            // here.
            if (completeRegistration)
            {
                _container.OnProvidersRegistrationIsComplete();
            }
        }

        public LoggerEventsContainer LoggerEventsContainer { get; }

        public Func<SupportInformationLogger> SupportInformationLogger { get; }

        public void Dispose() => _container.Dispose();
    }
}

namespace Kse.Containers.Events
{
    public class LoggerEventsContainer
    {
        public LoggerEventsContainer(ILiteContainer container)
        {
            // Only the category "Kernel" has a code, 1; the lambda builds a fresh dictionary
            // whenever the container calls it.
            LoggerCategoryCodesLookuper = container.RegisterProvider<IReadOnlyDictionary<string, short>>(
                () => new Dictionary<string, short> { { "Kernel", 1 } });
        }

        public Func<IReadOnlyDictionary<string, short>> LoggerCategoryCodesLookuper { get; }
    }
}

namespace Kse.Containers.Mmc
{
    public class StripContainer
    {
        public StripContainer(ILiteContainer container)
        {
            // Bitmap(Type, string) reads an embedded resource named within the type's namespace,
            // and GetType() gives the runtime type, so a subclass would look up these images in
            // its own namespace and assembly.
            SmallImageStrip = container.RegisterProvider(() => new Bitmap(GetType(), "SmallImages.bmp"));
            LargeImageStrip = container.RegisterProvider(() => new Bitmap(GetType(), "LargeImages.bmp"));
        }

        public Func<Bitmap> SmallImageStrip { get; }

        public Func<Bitmap> LargeImageStrip { get; }
    }

    public class MmcConsoleContainer
    {
        public MmcConsoleContainer(
            ILiteContainer container, EagerObjectsInitializer eagerObjectsInitializer, SnapInBase snapIn,
            StartupEnvironmentContainer startupContext, object consoleShutdownLock, Application application)
        {
            // The folder comes from the runtime type of the snap-in, so it is the concrete
            // snap-in's assembly location, and LocalStorage is given that folder.
            var folder = Path.GetDirectoryName(snapIn.GetType().Assembly.Location);
            CommonContainer = new CommonContainer(container, new StringResourcesProviderFactory());
            // The configuration container and SnapInLifeCycleLogger share the startup container's
            // logger delegate rather than registering a second logger here.
            UniversalConfigurationContainer = new UniversalConfigurationContainer(startupContext.SupportInformationLogger);
            ActingUserDisplayName = container.RegisterProvider(ActingUser.DisplayName);
            LocalStorage = container.RegisterProvider(() => new LocalStorage(folder));
            HelpPresenter = container.RegisterProvider<IHelpPresenter>(() => new HelpPresenter());
            SnapInLifeCycleLogger = startupContext.SupportInformationLogger;
            PersistenceEvents = container.RegisterProvider(() => new PersistenceEvents());
            RootNode = container.RegisterProvider(() => Node("RootNode"));
            PasswordProtectionNode = container.RegisterProvider(() => Node("PasswordProtectionNode"));
            UnhandledExceptionsHandler = container.RegisterProvider(() => new UnhandledExceptionsHandler(consoleShutdownLock, application));
            // The initializer is given the provider delegate, not a handler instance.
            eagerObjectsInitializer.Add(UnhandledExceptionsHandler);

            // Reads CommonContainer, which is assigned at the start of the constructor before
            // these node providers are registered, and looks up "RootNode" or
            // "PasswordProtectionNode" in the string resources.
            ScopeNode Node(string name) => new ScopeNode { DisplayName = CommonContainer.ResourceProvider().GetString(name) };
        }

        public CommonContainer CommonContainer { get; }

        public UniversalConfigurationContainer UniversalConfigurationContainer { get; }

        public Func<string> ActingUserDisplayName { get; }

        public Func<LocalStorage> LocalStorage { get; }

        public Func<IHelpPresenter> HelpPresenter { get; }

        public Func<SupportInformationLogger> SnapInLifeCycleLogger { get; }

        public Func<PersistenceEvents> PersistenceEvents { get; }

        public Func<ScopeNode> RootNode { get; }

        public Func<ScopeNode> PasswordProtectionNode { get; }

        public Func<UnhandledExceptionsHandler> UnhandledExceptionsHandler { get; }
    }

    public class UniversalConfigurationContainer
    {
        public UniversalConfigurationContainer(Func<SupportInformationLogger> supportInformationLogger)
        {
            SupportInformationLogger = supportInformationLogger;
        }

        public Func<SupportInformationLogger> SupportInformationLogger { get; }
    }
}

namespace Resources.Strings
{
    public class StringResourcesProviderFactory : IResourceProviderFactory, IResourceProvider
    {
        private readonly ResourceManager _strings = new ResourceManager("Resources.Strings", typeof(StringResourcesProviderFactory).Assembly);

        /// <summary>
        /// The factory returns itself, so every resource provider it hands out is this one instance
        /// sharing one ResourceManager.
        /// </summary>
        public IResourceProvider CreateResourceProvider() => this;

        /// <summary>
        /// ResourceManager looks the name up for the current UI culture; a name missing from the
        /// resources gives null.
        /// </summary>
        public string GetString(string name) => _strings.GetString(name);
    }
}
