/*
 * Tests check the order-number plugin against the console-backed PluginContext. Each test points
 * the configs directory at PluginConfigs/Get.Plugin.ChangingOrderNumber under a temp CashServer
 * folder, seeds CashServerInfo.xml with CurrentOrderNumber 57 and captures console output. A test
 * creates the plugin and may fire CafeSessionClosing. It then reads the XML back and searches the
 * captured text for tagged log and message lines. The seeded 57 is expected to become 12 after a
 * session close or an unload.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api;
using Xunit;

namespace Get.Plugin.ChangingOrderNumber.Tests
{
    // The plugin's paths are fixed when its class is first used, so every test shares one CashServer folder.
    public class ChangingOrderNumberPluginTests
    {
        private static readonly string _cashServerDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private static readonly string _cashServerConfigFile = Path.Combine(_cashServerDirectory, "CashServerInfo.xml");
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets a fresh writer holding
        /// only its own output.
        /// </summary>
        private readonly StringWriter _console = new StringWriter();

        public ChangingOrderNumberPluginTests()
        {
            // CashServerInfo.xml sits two levels above this directory, at the root of the
            // CashServer folder.
            string configsDirectory = Path.Combine(_cashServerDirectory, "PluginConfigs", "Get.Plugin.ChangingOrderNumber");
            Directory.CreateDirectory(configsDirectory);
            PluginContext.Integration.ConfigsDirectory = configsDirectory;
            WriteConfig("<CurrentOrderNumber>57</CurrentOrderNumber>");
            // Console.SetOut is process-wide, so this test's writer receives whatever the plugin
            // prints from here on.
            Console.SetOut(_console);
        }

        private static void WriteConfig(string content) =>
            File.WriteAllText(_cashServerConfigFile, $"<CashServerInfo>{content}</CashServerInfo>");

        /// <summary>
        /// Gives null rather than throwing when the root has no CurrentOrderNumber element.
        /// </summary>
        private static string CurrentOrderNumber() =>
            XDocument.Load(_cashServerConfigFile).Root.Element("CurrentOrderNumber")?.Value;

        /// <summary>
        /// Publishes one event whose printer and view manager are both null.
        /// </summary>
        private static void CloseCafeSession() => PluginContext.Notifications.CafeSessionClosing.OnNext((null, null));

        [Fact]
        public void Loading_LogsCurrentOrderNumberAndNotifies()
        {
            using (new ChangingOrderNumberPlugin())
            {
                Assert.Contains("[INFO] ===================57===", _console.ToString());
                Assert.Contains("[NOTIFICATION] ChangingOrderNumberPlugin: ChangingOrderNumber: Плагин успешно запущен!", _console.ToString());
            }
        }

        [Fact]
        public void ClosingSession_WithoutRestarter_WritesOrderNumberAndWarns()
        {
            using (new ChangingOrderNumberPlugin())
            {
                CloseCafeSession();

                Assert.Equal("12", CurrentOrderNumber());
                Assert.Contains("[INFO] ===================12===", _console.ToString());
                Assert.Contains("[WARNING] ChangingOrderNumberPlugin: Приложение для перезагрузки iikoFront отсутствует", _console.ToString());
            }
        }

        [Fact]
        public void ClosingSession_WithRestarter_AnnouncesRestart()
        {
            // The restarter is placed beside the plugin assembly; an empty file is written there.
            string restarter = Path.Combine(Path.GetDirectoryName(typeof(ChangingOrderNumberPlugin).Assembly.Location), "FrontRestarter.exe");
            File.WriteAllText(restarter, "");
            try
            {
                using (new ChangingOrderNumberPlugin())
                {
                    CloseCafeSession();

                    // The announcement is polled for up to 10 seconds instead of checked once, so
                    // output that arrives later still passes.
                    Assert.True(SpinWait.SpinUntil(
                        () => _console.ToString().Contains("[NOTIFICATION] ChangingOrderNumberPlugin: Через 60 секунд iikoFront выполнит автоматическую перезагрузку."),
                        TimeSpan.FromSeconds(10)));
                }
            }
            finally
            {
                File.Delete(restarter);
            }
        }

        [Fact]
        public void ClosingSession_WithoutCurrentOrderNumber_PostsError()
        {
            using (new ChangingOrderNumberPlugin())
            {
                // The empty root removes CurrentOrderNumber. The file is shared by every test, so
                // 57 is restored afterwards.
                WriteConfig("");
                CloseCafeSession();

                Assert.Contains("[ERROR MESSAGE] ChangingOrderNumberPlugin: Произошла ошибка при обработке файла конфигурации", _console.ToString());
                WriteConfig("<CurrentOrderNumber>57</CurrentOrderNumber>");
            }
        }

        [Fact]
        public void Unloading_WritesOrderNumberAndStopsHandlingSessions()
        {
            // Disposing alone must write 12. A later close event must then leave the reseeded 57
            // untouched and log no session-closing line.
            new ChangingOrderNumberPlugin().Dispose();
            Assert.Equal("12", CurrentOrderNumber());

            WriteConfig("<CurrentOrderNumber>57</CurrentOrderNumber>");
            CloseCafeSession();

            Assert.Equal("57", CurrentOrderNumber());
            Assert.DoesNotContain("Cafe Session Closing", _console.ToString());
        }

        [Fact]
        public void GetElementValueFromXml_MissingFile_ReturnsNullAndLogsError()
        {
            // A missing file yields null and an error log line, not an exception.
            Assert.Null(ChangingOrderNumberPlugin.GetElementValueFromXml(Path.Combine(_cashServerDirectory, "missing.xml"), "CurrentOrderNumber"));
            Assert.Contains("[ERROR] Got exception in GetElementValueFromXml", _console.ToString());
        }
    }
}
