/*
 * Gives COM clients one call that sends a request string to a WCF service and returns the reply
 * bytes. ExecuteRequest resolves the configuration path, builds a WcfChannelFactory for
 * IWcfServices with an optional endpoint name and address, and calls the service. After an
 * exception that is neither a fault nor a timeout, it retries once through the reserve endpoint
 * name. Each failure is logged to WcfClientLibrary.log and yields null instead of an exception.
 * The four factory event handlers log its lifecycle, and WriteLogMessage serializes writes through
 * a static lock.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel;
using WcfClientLibrary.WcfServerReference;
using System.IO;

namespace WcfClientLibrary
{
    /// <summary>
    /// The fixed ProgId and Guid form the class's COM registration; ClassInterfaceType.None exposes
    /// it to COM only through IWcfClient.
    /// </summary>
    [System.Runtime.InteropServices.ProgId("WcfClientLibrary.WcfClient")]
    [System.Runtime.InteropServices.Guid("C54C1B3D-8DF7-4748-BFC2-E04B870C1889")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class WcfClient : IWcfClient
    {
        /// <summary>
        /// Fixed when the type is first initialized, from the current directory at that moment;
        /// later directory changes do not move the log.
        /// </summary>
        private static string logFilename = Path.Combine(Directory.GetCurrentDirectory(), "WcfClientLibrary.log");
        /// <summary>
        /// Static, so all instances in the process share one lock on the log file.
        /// </summary>
        private static object lockLogFile = new object();

        /// <summary>
        /// Выполняет запрос к WCF серверу
        /// </summary>
        /// <param name="configurationFilename">Конфигурационный файл для клиента (если указано только имя файла, то ишем в текущей папке)</param>
        /// <param name="endpointConfigurationName">Имя конфигурации конечной точки для клиента</param>
        /// <param name="endpointReservConfigurationName">Имя конфигурации резервной конечной точки для клиента</param>
        /// <param name="endpointConfigurationAddress">Строковый адрес конечной точки для клиента</param>
        /// <param name="request">Запрос</param>
        /// <param name="serverName">Имя сервера</param>
        public byte[] ExecuteRequest(string configurationFilename, string endpointConfigurationName, string endpointReservConfigurationName, string endpointConfigurationAddress, string request, string serverName)
        {
            WcfChannelFactory<IWcfServices> channelFactory;

            try
            {
                // Rejects a null or empty path and one that ends in a directory separator; the
                // exception goes to the outer catch, which logs it and returns null.
                if (string.IsNullOrEmpty(Path.GetFileName(configurationFilename)))
                {
                    throw new Exception("Не указан конфигурационный файл для WCF клиента.");
                }
                // A bare name such as "client.config" has an empty directory part and is taken
                // from the current directory; "cfg\client.config" is left relative as given.
                if (Path.GetDirectoryName(configurationFilename) == string.Empty)
                {
                    configurationFilename = Path.Combine(Directory.GetCurrentDirectory(), configurationFilename);
                }

                // An empty address means no address filter, so the address comes from the matched
                // endpoint in the file.
                if (string.IsNullOrEmpty(endpointConfigurationAddress))
                {
                    channelFactory = new WcfChannelFactory<IWcfServices>(configurationFilename, endpointConfigurationName, null);
                }
                else
                {
                    channelFactory = new WcfChannelFactory<IWcfServices>(configurationFilename, endpointConfigurationName, new EndpointAddress(endpointConfigurationAddress));
                }

                // Handlers are attached before CreateChannel, which opens the factory if it is not
                // yet open, so Opening and Opened are logged.
                channelFactory.Opening += new EventHandler(WcfChannelFactoryOpening);
                channelFactory.Opened += new EventHandler(WcfChannelFactoryOpened);
                channelFactory.Closing += new EventHandler(WcfChannelFactoryClosing);
                channelFactory.Closed += new EventHandler(WcfChannelFactoryClosed);

                // Exceptions from building the factory or the channel (missing file, no matching
                // endpoint) are outside the inner try, so they reach the outer catch and never the
                // reserve retry.
                IWcfServices wcfServices = channelFactory.CreateChannel();

                try
                {
                    byte[] result = null;
                    // Both known names call GetDataFromCalcZerv with the binding's SendTimeout;
                    // any other serverName sends nothing, closes the factory and returns null.
                    switch (serverName)
                    {
                        case "FileServer":
                            WriteLogMessage("Запрос к серверу FileServer - " + request);
                            result = wcfServices.GetDataFromCalcZerv(request, channelFactory.Endpoint.Binding.SendTimeout);
                            WriteLogMessage("Ответ - " + result);
                            break;
                        case "CalcZerv":
                            WriteLogMessage("Запрос к серверу учета - " + request);
                            result = wcfServices.GetDataFromCalcZerv(request, channelFactory.Endpoint.Binding.SendTimeout);
                            break;
                    }
                    // Closing the factory also closes the channels it created.
                    channelFactory.Close();
                    GC.Collect();
                    return result;
                }
                catch (FaultException exc)
                {
                    if (channelFactory != null)
                    {
                        if (channelFactory.State == CommunicationState.Opened)
                        {
                            channelFactory.Close();
                        }
                        else if (channelFactory.State == CommunicationState.Faulted)
                        {
                            channelFactory.Abort();
                        }
                    }
                    string errorMessage = string.Empty;
                    switch (serverName)
                    {
                        case "FileServer":
                            errorMessage = string.Format("1Ошибка WCF сервера при обращении к серверу FileServer; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                            break;
                        case "CalcZerv":
                            errorMessage = string.Format("Ошибка WCF сервера при обращении к серверу учета; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                            break;
                        default:
                            errorMessage = string.Format("Ошибка WCF сервера; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                            break;
                    }
                    WriteLogMessage(errorMessage);
                    return null;
                }
                catch (TimeoutException exc)
                {
                    if (channelFactory != null)
                    {
                        if (channelFactory.State == CommunicationState.Opened)
                        {
                            channelFactory.Close();
                        }
                        else if (channelFactory.State == CommunicationState.Faulted)
                        {
                            channelFactory.Abort();
                        }
                    }
                    string errorMessage = string.Empty;
                    switch (serverName)
                    {
                        case "FileServer":
                            errorMessage = string.Format("2Ошибка WCF сервера при обращении к серверу FileServer; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                            break;
                        case "CalcZerv":
                            errorMessage = string.Format("Ошибка WCF сервера при обращении к серверу учета; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                            break;
                        default:
                            errorMessage = string.Format("Ошибка WCF сервера; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                            break;
                    }
                    WriteLogMessage(errorMessage);
                    return null;
                }
                catch (Exception exc)
                {
                    if (channelFactory != null)
                    {
                        if (channelFactory.State == CommunicationState.Opened)
                        {
                            channelFactory.Close();
                        }
                        else if (channelFactory.State == CommunicationState.Faulted)
                        {
                            channelFactory.Abort();
                        }
                    }

                    string errorMessage = string.Empty;
                    errorMessage = string.Format("Ошибка WCF клиента при обращении к серверу FileServer; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                    WriteLogMessage(errorMessage);

                    // The reserve factory gets no address filter, so its address comes from the
                    // file; an empty reserve name selects the first endpoint for the contract. An
                    // exception here or at CreateChannel leaves this catch and reaches the outer
                    // one.
                    channelFactory = new WcfChannelFactory<IWcfServices>(configurationFilename, endpointReservConfigurationName, null);

                    channelFactory.Opening += new EventHandler(WcfChannelFactoryOpening);
                    channelFactory.Opened += new EventHandler(WcfChannelFactoryOpened);
                    channelFactory.Closing += new EventHandler(WcfChannelFactoryClosing);
                    channelFactory.Closed += new EventHandler(WcfChannelFactoryClosed);

                    IWcfServices wcfServicesReserv = channelFactory.CreateChannel();

                    try
                    {
                        byte[] result = null;
                        // Only FileServer is sent on the reserve; for CalcZerv or any other name
                        // the factory is closed and null is returned.
                        switch (serverName)
                        {
                            case "FileServer":
                                WriteLogMessage("Запрос к резервному серверу FileServer - " + request);
                                result = wcfServicesReserv.GetDataFromCalcZerv(request, channelFactory.Endpoint.Binding.SendTimeout);
                                WriteLogMessage("Ответ - " + result);
                                break;
                        }
                        channelFactory.Close();
                        GC.Collect();
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // Aborts whatever the state, since the reserve attempt has already failed.
                        channelFactory.Abort();
                        errorMessage = string.Empty;
                        switch (serverName)
                        {
                            case "FileServer":
                                errorMessage = string.Format("3Ошибка WCF клиента при обращении к серверу FileServer; Запрос - {0}; Ошибка - {1}", request, ex.Message);
                                break;
                            case "CalcZerv":
                                errorMessage = string.Format("Ошибка WCF клиента при обращении к серверу учета; Запрос - {0}; Ошибка - {1}", request, ex.Message);
                                break;
                            default:
                                errorMessage = string.Format("Ошибка WCF клиента при обращении к серверу; Запрос - {0}; Ошибка - {1}", request, ex.Message);
                                break;
                        }
                        WriteLogMessage(errorMessage);
                        return null;
                    }
                }
            }
            catch (Exception exc)
            {
                string errorMessage = string.Empty;
                switch (serverName)
                {
                    case "FileServer":
                        errorMessage = string.Format("4Ошибка WCF клиента при обращении к серверу FileServer; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                        break;
                    case "CalcZerv":
                        errorMessage = string.Format("Ошибка WCF клиента при обращении к серверу учета; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                        break;
                    default:
                        errorMessage = string.Format("Ошибка WCF клиента при обращении к серверу; Запрос - {0}; Ошибка - {1}", request, exc.Message);
                        break;
                }
                WriteLogMessage(errorMessage);
                return null;
            }
        }

        private void WcfChannelFactoryOpening(object sender, EventArgs e)
        {
            WriteLogMessage("WCF фабрика запускается");
        }

        private void WcfChannelFactoryOpened(object sender, EventArgs e)
        {
            WriteLogMessage("WCF фабрика запущена");
        }

        private void WcfChannelFactoryClosing(object sender, EventArgs e)
        {
            WriteLogMessage("WCF фабрика закрывается");
        }

        private void WcfChannelFactoryClosed(object sender, EventArgs e)
        {
            WriteLogMessage("WCF фабрика закрыта");
        }

        /// <summary>
        /// Appends one entry per call and swallows every error, so a log failure never changes what
        /// ExecuteRequest returns; the lock serializes writers only within this process.
        /// </summary>
        private void WriteLogMessage(string message)
        {
            try
            {
                lock (lockLogFile)
                {
                    StreamWriter streamWriter = new StreamWriter(logFilename, true);
                    // "{0, 19}" right-aligns the timestamp to at least 19 characters; the extra
                    // NewLine plus WriteLine leaves a blank line after each entry.
                    streamWriter.WriteLine(string.Format("{0, 19} {1}" + Environment.NewLine, DateTime.Now.ToString(), message));
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                GC.Collect();
            }
            catch { }
        }
    }

    /// <summary>
    /// Exposed as IDispatch, so late-bound COM clients reach ExecuteRequest through DispId 1.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("53D4BA97-F68C-4679-BB13-90008EA4EDAA")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IWcfClient
    {
        [System.Runtime.InteropServices.DispId(1)]
        byte[] ExecuteRequest(string configurationFilename, string endpointConfigurationName, string endpointReservConfigurationName, string endpointConfigurationAddress, string xmlRequest, string serverName);
    }
}
