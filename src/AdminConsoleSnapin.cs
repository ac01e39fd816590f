/*
 * Hosts the admin console as an MMC snap-in. The constructor builds the image strips.
 * SafeInitialize creates a WPF Application, merges the shared styles, and composes the product
 * lite container and MmcConsoleContainer under an x86 assembly resolver. The overrides that return
 * help, loggers, resources, persistence events and the unhandled-exception handler all read
 * _consoleContainer, so they only work after SafeInitialize has set it. The root node is chosen
 * once from the stored password-protection setting and kept in a delegate. Shutdown disposes the
 * containers and the event log logger before calling the base implementation.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using Common;
using Common.Containers;
using Common.Logging;
using Enterprise.Common;
using Enterprise.Common.Collections;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Security;
using Enterprise.Common.Services;
using Enterprise.Common.Threads;
using Enterprise.Configuration;
using Enterprise.Configuration.Persistence.EventHandlers;
using Enterprise.Configuration.Subsets.AdvancedProtection;
using Enterprise.Logging;
using Enterprise.Ui.Mmc;
using Enterprise.Ui.Mmc.HelpPresenting;
using Enterprise.Ui.Mmc.Presentation;
using Enterprise.Ui.Mmc.Presentation.Logging;
using Kse.Containers;
using Kse.Containers.Events;
using Kse.Containers.Mmc;
using Microsoft.ManagementConsole;
using Resources.Strings;

namespace Ui.Mmc
{
    public sealed class AdminConsoleSnapin : SnapInBase
    {
        /// <summary>
        /// LoadImages assigns this color as the transparent color of both the small and large image
        /// lists.
        /// </summary>
        private static readonly Color IconTransparentColor = Color.FromArgb(0, 128, 128);

        /// <summary>
        /// WPF pack URI of a resource dictionary. AddStyles copies each of its merged dictionaries
        /// into the application resources.
        /// </summary>
        private const string ResourcesAggregatorPath = "pack://application:,,,/Ui.Mmc.Implementation;component/ResourceAggregator.xaml";

        /// <summary>
        /// Shared by the strip and console containers. It is created as a field initializer, so it
        /// already exists when the constructor calls LoadImages.
        /// </summary>
        private readonly ILiteContainerFactory _liteContainerFactory = new StrictXmlOverridableLiteContainerFactory(new EmptyComponentLogger());

        private MmcConsoleContainer _consoleContainer;

        private StartupEmergencyLogger _emergencyLogger;

        private StripContainer _imagesContext;

        private ILiteContainer _productLiteContainer;

        private StartupEnvironmentContainer _startupContext;

        private ILiteContainer _stripLiteContainer;

        /// <summary>
        /// Assigned near the end of SafeInitialize and invoked by GetRootNode, so it is null until
        /// initialization succeeds.
        /// </summary>
        private Func<ScopeNode> _getRootNode;

        private EventLogLogger _eventLogLogger;

        public AdminConsoleSnapin()
        {
            // Runs first in the constructor, before any image strip is loaded.
            ClrBugWalkaround.DoWalkaround<RemoteProviderEvent>();
            LoadImages();
        }

        protected override IHelpPresenter HelpPresenter
        {
            get { return _consoleContainer.HelpPresenter(); }
        }

        protected override void SignalConsoleIsInitialized()
        {
            _consoleContainer.SnapInLifeCycleLogger().Write(SnapInLifeCycleEvents.UsualSnapInLoading);
        }

        protected override void SafeInitialize()
        {
            _emergencyLogger = CreateEmergencyLogger();

            try
            {
                // Constructing the Application sets Application.Current, which AddStyles guards
                // on. AddStyles must therefore come after this line.
                var app = new Application();
                AddStyles();

                // The resolver is disposed when the using block ends. Container construction and
                // the protection-setting lookup both happen while it is in effect.
                using (AppDomainCodeBaseAssemblyResolverFactory.CreateX86AssemblyResolver(_emergencyLogger))
                {
                    _startupContext = new StartupEnvironmentContainer(_liteContainerFactory,
                                                                    container => new LoggerEventsContainer(container),
                                                                    true);

                    _productLiteContainer = _liteContainerFactory.CreateContainer("ConsoleContainer");
                    var eagerObjectsInitializer = new EagerObjectsInitializer(_productLiteContainer);

                    _consoleContainer = new MmcConsoleContainer(_productLiteContainer,
                                                                eagerObjectsInitializer,
                                                                this,
                                                                _startupContext,
                                                                ConsoleShutdownLock,
                                                                app);

                    // Called only after MmcConsoleContainer has been constructed on this
                    // container; the local storage lookup below runs after it.
                    _productLiteContainer.OnProvidersRegistrationIsComplete();

                    var isPasswordProtectionEnabled = _consoleContainer.LocalStorage()
                                                        .Load<IAdvancedProtectionSubset>()
                                                        .IsPasswordProtectionEnabled;

                    // Only the delegate is stored here, so neither node is requested from the
                    // container until GetRootNode is called. The setting is read once, and
                    // changing it later does not affect this choice.
                    if (isPasswordProtectionEnabled)
                    {
                        _getRootNode = () => _consoleContainer.PasswordProtectionNode();
                    }
                    else
                    {
                        _getRootNode = () => _consoleContainer.RootNode();
                    }
                }
            }
            catch (Exception ex)
            {
                // _emergencyLogger is created before the try block so that it is available here. A
                // bare throw then rethrows the original exception with its stack intact.
                _emergencyLogger.WriteException(ex);
                throw;
            }
        }

        protected override StartupEmergencyLogger CreateEmergencyLogger()
        {
            EventLogCreator.EnsureEventLogConfigured(
                "Daldario Security for Exchange Servers",
                "KSE",
                "KSCM8");

            return StartupEmergencyLogger.CreateDefault(
                "KSE",
                "Daldario Security for Exchange Servers");
        }

        protected override MmcConsoleEventsLogger CreateMmcConsoleEventsLogger()
        {
            var resourceProvider = _consoleContainer.CommonContainer.ResourceProvider();

            // Kept in a field so that Shutdown can dispose it.
            _eventLogLogger = new EventLogLogger(
                "Daldario Security for Exchange Servers",
                "KSE",
                _startupContext.LoggerEventsContainer.LoggerCategoryCodesLookuper(),
                false);

            // The event log logger is wrapped together with the support information logger. The
            // console logger also records the acting user's display name and the fixed "Kernel"
            // string.
            return new MmcConsoleEventsLogger(new ProductLogDuplicatingEventLogLoggerDecorator(
                                                _eventLogLogger,
                                                _consoleContainer.UniversalConfigurationContainer.SupportInformationLogger()),
                                              resourceProvider,
                                              _consoleContainer.ActingUserDisplayName(),
                                              "Kernel");
        }

        protected override IResourceProviderFactory GetEmergencyResourceProviderFactory()
        {
            return new StringResourcesProviderFactory();
        }

        protected override ScopeNode GetRootNode()
        {
            return _getRootNode();
        }

        protected override UnhandledExceptionsHandler GetUnhandledExceptionsHandler()
        {
            return _consoleContainer.UnhandledExceptionsHandler();
        }

        protected override IResourceProvider GetResourceProvider()
        {
            return _consoleContainer.CommonContainer.ResourceProvider();
        }

        protected override PersistenceEvents GetPersistenceEvents()
        {
            return _consoleContainer.PersistenceEvents();
        }

        protected override void Shutdown()
        {
            // The null-conditional calls allow for SafeInitialize having failed before these
            // fields were assigned.
            _productLiteContainer?.Dispose();
            _startupContext?.Dispose();
            _stripLiteContainer.Dispose();
            _eventLogLogger?.Dispose();
            base.Shutdown();
        }

        private void LoadImages()
        {
            try
            {
                // The strip container follows the same order as the console container: create it,
                // build the wrapper on it, then signal that provider registration is complete
                // before reading strips.
                _stripLiteContainer = _liteContainerFactory.CreateContainer("StripContainer");
                _imagesContext = new StripContainer(_stripLiteContainer);

                _stripLiteContainer.OnProvidersRegistrationIsComplete();

                SmallImages.AddStrip(_imagesContext.SmallImageStrip());
                LargeImages.AddStrip(_imagesContext.LargeImageStrip());

                // The chained assignment gives both image lists the same transparent color.
                SmallImages.TransparentColor = LargeImages.TransparentColor = IconTransparentColor;
            }
            catch (Exception ex)
            {
                // Any failure while loading images is converted through
                // ConvertToMmcSerializationSafeException before it leaves the constructor.
                throw ex.ConvertToMmcSerializationSafeException();
            }
        }

        private static void AddStyles()
        {
            AdvancedGuard.GetNotNullProperty(() => Application.Current);

            // The aggregator is loaded only to read its list of merged dictionaries. It is not
            // itself added to the application resources.
            var resourcesAggregator =
                new ResourceDictionary
                    {
                        Source = new Uri(ResourcesAggregatorPath)
                    };

            // Each merged dictionary is re-created from its absolute source URI instead of being
            // added directly. As a result, Application.Current receives fresh dictionaries loaded
            // from the same sources, in the aggregator's order.
            Application.Current.Resources.MergedDictionaries.AddRange(
                resourcesAggregator.MergedDictionaries.Select(
                    dictionary => new ResourceDictionary { Source = new Uri(dictionary.Source.AbsoluteUri) }));
        }
    }
}
