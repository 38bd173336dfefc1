/*
 * Forces the front terminal's cash server order counter to a configured value. When a cafe session
 * closes, and again on disposal, it rewrites the CurrentOrderNumber element in CashServerInfo.xml
 * with the OrderNumber setting. The file path is worked out once in static fields, so the
 * constructor, the session-closing handler and Dispose all read and write the same file. After the
 * write on session close, a restarter executable beside the plugin assembly is started after a
 * configured delay. The handler runs only because the constructor subscribes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Get.Plugin.ChangingOrderNumber.Properties;

namespace Get.Plugin.ChangingOrderNumber
{
    [PluginLicenseModuleId(21016318)]
    public class ChangingOrderNumberPlugin : IFrontPlugin
    {
        private readonly IDisposable _subscriptions;
        /// <summary>
        /// Takes the folder that holds the configs path, then that folder's parent: for a configs
        /// path C:\X\Front\Config this gives C:\X.
        /// </summary>
        private static readonly string _cashServerDirectory =
            Directory.GetParent(Path.GetDirectoryName(PluginContext.Integration.GetConfigsDirectoryPath()))?.FullName;
        /// <summary>
        /// Searches only the top level of that folder and takes the first file whose full path
        /// contains the name. If none matches, the path is null and later loads of it fail.
        /// </summary>
        private static readonly string _cashServerConfigFile =
            Directory.GetFiles(_cashServerDirectory).FirstOrDefault(i => i.Contains("CashServerInfo.xml"));
        /// <summary>
        /// Read once when the type is initialized, and every write uses this same string; the
        /// setting's default is "12".
        /// </summary>
        private static string _orderNumber = Settings.Default.OrderNumber;

        public ChangingOrderNumberPlugin()
        {
            PluginContext.Log.Info("Plugin started");
            PluginContext.Log.Info("Current order number from CashServerInfo.xml");
            PluginContext.Log.Info($@"==================={GetElementValueFromXml(_cashServerConfigFile, "CurrentOrderNumber")}========================");
            PluginContext.Operations.AddNotificationMessage(
                $"ChangingOrderNumber: Плагин успешно запущен!",
                $"ChangingOrderNumberPlugin",
                TimeSpan.FromSeconds(30));
            // Kept so Dispose can unsubscribe; CafeSessionClose runs only through this
            // subscription.
            this._subscriptions = PluginContext.Notifications.CafeSessionClosing.Subscribe(this.CafeSessionClose);
        }

        private void CafeSessionClose(
            (IReceiptPrinter receiptPrinter, Resto.Front.Api.UI.IViewManager viewManager) obj)
        {
            try
            {
                PluginContext.Log.Info("Cafe Session Closing");

                // The file is written before the restart is scheduled, so the new number is on
                // disk when the front restarts. The log lines after it re-read the file to show
                // what was saved.
                UpdateOrderNumberInConfig();

                PluginContext.Log.Info("Current order number from CashServerInfo.xml");
                PluginContext.Log.Info($@"==================={GetElementValueFromXml(_cashServerConfigFile, "CurrentOrderNumber")}========================");

                // The restarter is looked for in the folder of this plugin's own assembly.
                string localPath = Assembly.GetExecutingAssembly().Location;
                string frontRestarterPath = Path.Combine(Path.GetDirectoryName(localPath), "FrontRestarter.exe");

                if (File.Exists(frontRestarterPath))
                {
                    // Runs detached so the handler returns at once; exceptions thrown inside this
                    // task are not caught by the catch below.
                    Task.Run(async () =>
                    {
                        // Converts minutes to milliseconds: with the default of 1 this is 60000,
                        // and the message shows 60 seconds.
                        int timeToRebootInMilliseconds = Settings.Default.TimeToRebootInMinutes * 60000;
                        PluginContext.Operations.AddNotificationMessage(
                            $"Через {timeToRebootInMilliseconds / 1000} секунд iikoFront выполнит автоматическую перезагрузку.",
                            $"ChangingOrderNumberPlugin",
                            TimeSpan.FromSeconds(30));
                        await Task.Delay(timeToRebootInMilliseconds);
                        Process.Start(frontRestarterPath);
                    });
                }
                else
                {
                    PluginContext.Operations.AddWarningMessage(
                        $"Приложение для перезагрузки iikoFront отсутствует. Изменения не сохранены",
                        $"ChangingOrderNumberPlugin",
                        TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"An error occurred: {e.Message}", e);
                PluginContext.Operations.AddErrorMessage(
                    $"Произошла ошибка при обработке файла конфигурации: {e.Message}",
                    $"ChangingOrderNumberPlugin",
                    TimeSpan.FromSeconds(30));
            }
        }

        private static void UpdateOrderNumberInConfig()
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(_cashServerConfigFile);

            // Finds CurrentOrderNumber under a CashServerInfo element anywhere in the document. If
            // nothing matches, setting InnerText throws a NullReferenceException.
            var currentOrderNumberSection = xmlDoc.DocumentElement?.SelectSingleNode(@"//CashServerInfo/CurrentOrderNumber");
            currentOrderNumberSection.InnerText = _orderNumber;

            // Rewrites the whole file from the loaded document.
            xmlDoc.Save(_cashServerConfigFile);
            PluginContext.Log.Info("CashServerInfo.xml saved");
        }

        public static string GetElementValueFromXml(string xmlFilePath, string sectionName)
        {
            try
            {
                XElement root = XDocument.Load(xmlFilePath).Root;
                // Reads only a direct child of the root element. A missing element or any load
                // error yields null.
                XElement sectionElement = root.Element(sectionName);
                return sectionElement?.Value;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in GetElementValueFromXml", e);
                return null;
            }
        }

        public void Dispose()
        {
            try
            {
                // Writes the number once more before unsubscribing; if the write throws, the
                // subscription is not disposed.
                UpdateOrderNumberInConfig();
                this._subscriptions?.Dispose();
            }
            catch(RemotingException)
            {
                // Only a RemotingException is caught and logged here; any other exception from the
                // write or the unsubscribe propagates out of Dispose.
                PluginContext.Log.Error("Plugin disposed!");
            }
        }
    }
}
