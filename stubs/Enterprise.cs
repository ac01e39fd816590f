// Stand-ins for the maker's shared libraries (Common, Enterprise.*): only the members that the
// snap-in and the product's containers call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Xml.Serialization;
using Common.Logging;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Threads;
using Enterprise.Configuration.Persistence.EventHandlers;
using Enterprise.Logging;
using Enterprise.Ui.Mmc.HelpPresenting;
using Enterprise.Ui.Mmc.Presentation.Logging;
using Microsoft.ManagementConsole;

namespace Common
{
    public static class ClrBugWalkaround
    {
        public static void DoWalkaround<T>() => RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
    }
}

namespace Common.Logging
{
    public class EmptyComponentLogger
    {
    }
}

namespace Enterprise.Common
{
    public static class AdvancedGuard
    {
        public static T GetNotNullProperty<T>(Expression<Func<T>> property) where T : class
        {
            return property.Compile()() ?? throw new InvalidOperationException(property.Body + " is null");
        }
    }
}

namespace Enterprise.Common.Collections
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}

namespace Enterprise.Common.LiteContainer
{
    public interface ILiteContainer : IDisposable
    {
        Func<T> RegisterProvider<T>(Func<T> provider);

        void OnProvidersRegistrationIsComplete();
    }

    public interface ILiteContainerFactory
    {
        ILiteContainer CreateContainer(string name);
    }

    public class StrictXmlOverridableLiteContainerFactory : ILiteContainerFactory
    {
        public StrictXmlOverridableLiteContainerFactory(EmptyComponentLogger logger)
        {
        }

        public ILiteContainer CreateContainer(string name) => new Container();

        private sealed class Container : ILiteContainer
        {
            private readonly Stack<object> _components = new Stack<object>();

            public Func<T> RegisterProvider<T>(Func<T> provider)
            {
                var component = new Lazy<T>(() =>
                {
                    var made = provider();
                    _components.Push(made);
                    return made;
                });
                return () => component.Value;
            }

            public void OnProvidersRegistrationIsComplete()
            {
            }

            public void Dispose()
            {
                while (_components.Count > 0)
                {
                    (_components.Pop() as IDisposable)?.Dispose();
                }
            }
        }
    }
}

namespace Enterprise.Common.LiteContainer.EagerInitialization
{
    public class EagerObjectsInitializer
    {
        public EagerObjectsInitializer(ILiteContainer container)
        {
        }

        public void Add<T>(Func<T> provider)
        {
        }
    }
}

namespace Enterprise.Common.Localizing
{
    public interface IResourceProvider
    {
        string GetString(string name);
    }

    public interface IResourceProviderFactory
    {
        IResourceProvider CreateResourceProvider();
    }
}

namespace Enterprise.Common.Logging
{
    public class SupportInformationLogger : StreamWriter
    {
        public SupportInformationLogger(string path) : base(path, true)
        {
            AutoFlush = true;
        }

        public void Write(SnapInLifeCycleEvents lifeCycleEvent) => WriteLine(lifeCycleEvent);
    }

    public static class EventLogCreator
    {
        public static void EnsureEventLogConfigured(string logName, params string[] sources)
        {
            foreach (var source in sources.Where(source => !EventLog.SourceExists(source)))
            {
                EventLog.CreateEventSource(source, logName);
            }
        }
    }
}

namespace Enterprise.Common.Security
{
    public static class ActingUser
    {
        public static string DisplayName() => WindowsIdentity.GetCurrent().Name;
    }
}

namespace Enterprise.Common.Services
{
    public static class AppDomainCodeBaseAssemblyResolverFactory
    {
        // Every assembly of this build stands beside the snap-in, so there is nothing to resolve.
        public static IDisposable CreateX86AssemblyResolver(StartupEmergencyLogger logger) => new Resolver();

        private sealed class Resolver : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}

namespace Enterprise.Common.Threads
{
    public class UnhandledExceptionsHandler
    {
        public UnhandledExceptionsHandler(object consoleShutdownLock, Application application)
        {
        }
    }
}

namespace Enterprise.Configuration
{
    public class LocalStorage
    {
        private readonly string _folder;

        public LocalStorage(string folder)
        {
            _folder = folder;
        }

        // Subset ISomeSubset is stored in SomeSubset.xml as class SomeSubset beside the interface.
        public T Load<T>()
        {
            var subset = typeof(T).Assembly.GetType(typeof(T).Namespace + "." + typeof(T).Name.Substring(1));
            using (var stream = File.OpenRead(Path.Combine(_folder, subset.Name + ".xml")))
            {
                return (T)new XmlSerializer(subset).Deserialize(stream);
            }
        }
    }
}

namespace Enterprise.Configuration.Persistence.EventHandlers
{
    public class RemoteProviderEvent
    {
    }

    public class PersistenceEvents
    {
    }
}

namespace Enterprise.Configuration.Subsets.AdvancedProtection
{
    public interface IAdvancedProtectionSubset
    {
        bool IsPasswordProtectionEnabled { get; }
    }

    public class AdvancedProtectionSubset : IAdvancedProtectionSubset
    {
        public bool IsPasswordProtectionEnabled { get; set; }
    }
}

namespace Enterprise.Logging
{
    public class StartupEmergencyLogger : EventLog
    {
        private StartupEmergencyLogger(string source, string logName) : base(logName, ".", source)
        {
        }

        public static StartupEmergencyLogger CreateDefault(string source, string logName) => new StartupEmergencyLogger(source, logName);

        public void WriteException(Exception exception) => WriteEntry(exception.ToString(), EventLogEntryType.Error);
    }

    public class EventLogLogger : EventLog
    {
        private readonly IReadOnlyDictionary<string, short> _categoryCodes;

        public EventLogLogger(string logName, string source, IReadOnlyDictionary<string, short> categoryCodes, bool configureEventLog)
            : base(logName, ".", source)
        {
            _categoryCodes = categoryCodes;
            if (configureEventLog)
            {
                EventLogCreator.EnsureEventLogConfigured(logName, source);
            }
        }

        public void Write(string category, string message) => WriteEntry(message, EventLogEntryType.Information, 0, _categoryCodes[category]);
    }

    public class ProductLogDuplicatingEventLogLoggerDecorator
    {
        private readonly EventLogLogger _eventLogLogger;

        private readonly SupportInformationLogger _productLog;

        public ProductLogDuplicatingEventLogLoggerDecorator(EventLogLogger eventLogLogger, SupportInformationLogger productLog)
        {
            _eventLogLogger = eventLogLogger;
            _productLog = productLog;
        }

        public void Write(string category, string message)
        {
            _eventLogLogger.Write(category, message);
            _productLog.WriteLine(message);
        }
    }
}

namespace Enterprise.Ui.Mmc
{
    public abstract class SnapInBase : SnapIn
    {
        protected object ConsoleShutdownLock { get; } = new object();

        protected abstract IHelpPresenter HelpPresenter { get; }

        protected abstract void SignalConsoleIsInitialized();

        protected abstract void SafeInitialize();

        protected abstract StartupEmergencyLogger CreateEmergencyLogger();

        protected abstract MmcConsoleEventsLogger CreateMmcConsoleEventsLogger();

        protected abstract IResourceProviderFactory GetEmergencyResourceProviderFactory();

        protected abstract ScopeNode GetRootNode();

        protected abstract UnhandledExceptionsHandler GetUnhandledExceptionsHandler();

        protected abstract IResourceProvider GetResourceProvider();

        protected abstract PersistenceEvents GetPersistenceEvents();

        protected virtual void Shutdown()
        {
        }

        protected override void OnInitialize()
        {
            SafeInitialize();
            RootNode = GetRootNode();
            CreateMmcConsoleEventsLogger().Write("ConsoleOpened");
            SignalConsoleIsInitialized();
        }

        protected override void OnShutdown()
        {
            lock (ConsoleShutdownLock)
            {
                Shutdown();
            }
        }
    }
}

namespace Enterprise.Ui.Mmc.Presentation
{
    public static class ExceptionExtensions
    {
        // MMC cannot load the product's types: only the text crosses.
        public static Exception ConvertToMmcSerializationSafeException(this Exception exception) => new Exception(exception.ToString());
    }
}

namespace Enterprise.Ui.Mmc.HelpPresenting
{
    public interface IHelpPresenter
    {
    }

    public class HelpPresenter : IHelpPresenter
    {
    }
}

namespace Enterprise.Ui.Mmc.Presentation.Logging
{
    public enum SnapInLifeCycleEvents
    {
        UsualSnapInLoading
    }

    public class MmcConsoleEventsLogger
    {
        private readonly ProductLogDuplicatingEventLogLoggerDecorator _logger;

        private readonly IResourceProvider _resourceProvider;

        private readonly string _actingUserDisplayName;

        private readonly string _category;

        public MmcConsoleEventsLogger(ProductLogDuplicatingEventLogLoggerDecorator logger, IResourceProvider resourceProvider, string actingUserDisplayName, string category)
        {
            _logger = logger;
            _resourceProvider = resourceProvider;
            _actingUserDisplayName = actingUserDisplayName;
            _category = category;
        }

        public void Write(string consoleEvent) => _logger.Write(_category, string.Format(_resourceProvider.GetString(consoleEvent), _actingUserDisplayName));
    }
}
