// Stand-in for iikoFront and its plugin SDK Resto.Front.Api, which no registry serves and which can't run here.
// It holds only what the plugin uses: log lines and messages go to the console, each marked with its kind.
// Its start holds no licence: it names the plugin's licence module, refuses it and loads nothing.
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static Log Log { get; } = new Log();
        public static Operations Operations { get; } = new Operations();
        public static Notifications Notifications { get; } = new Notifications();
        public static Integration Integration { get; } = new Integration();
    }

    public class Log
    {
        public void Info(string message) => Console.WriteLine($"[INFO] {message}");

        public void Error(string message) => Console.WriteLine($"[ERROR] {message}");

        public void Error(string message, Exception exception) => Console.WriteLine($"[ERROR] {message}: {exception}");
    }

    public class Operations
    {
        /// <summary>
        /// The timeout is ignored in this stub: each message prints once to the console, whereas
        /// iikoFront shows it on screen for that long.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan timeout) => Show("NOTIFICATION", message, source);

        public void AddWarningMessage(string message, string source, TimeSpan timeout) => Show("WARNING", message, source);

        public void AddErrorMessage(string message, string source, TimeSpan timeout) => Show("ERROR MESSAGE", message, source);

        private static void Show(string kind, string message, string source) => Console.WriteLine($"[{kind}] {source}: {message}");
    }

    public class Notifications
    {
        public Subject<(IReceiptPrinter, IViewManager)> CafeSessionClosing { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
    }

    public class Integration
    {
        // <CashServer folder>/PluginConfigs/<plugin>, set by the host.
        public string ConfigsDirectory { get; set; }

        public string GetConfigsDirectoryPath() => ConfigsDirectory;
    }

    public static class Host
    {
        public static int Main(string[] args)
        {
            var pluginType = Assembly.LoadFrom(args[0]).GetTypes()
                .First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            var moduleId = pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId;
            Console.WriteLine($"[LICENSE] No licence holds module {moduleId}: plugin {pluginType.FullName} is not loaded.");
            return 1;
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}
