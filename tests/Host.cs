using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.Performance;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using QUASATOR;
using Xunit;

namespace QUASATOR.Tests
{
    /// <summary>Calls the points bank as the MARS host does, and checks statuses against ErrorFields.</summary>
    static class Host
    {
        /// <summary>
        /// The log gets everything written to standard error during the call, including what is
        /// written when the service is disposed, and is set even when the operation throws because
        /// the finally block fills it.
        /// </summary>
        public static T Call<T>(Func<IPointsBankImpl, ImplementationDataObject, T> operation, object methodData, out string log, params string[] attributes)
        {
            var data = new ImplementationDataObject
            {
                MethodData = methodData,
                appData = new ApplicationData(),
                iEvent = new MMSEvent { EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), ClientName = "QUASATOR.Tests" }
            };
            foreach (string attribute in attributes)
                data.appData.Attributes[attribute.Split('=')[0]] = attribute.Split('=')[1];

            TextWriter standardError = Console.Error;
            var logWriter = new StringWriter();
            // Console.Error is process-wide, so anything else writing to standard error during the
            // call lands in this log too.
            Console.SetError(logWriter);
            try
            {
                // A new service is built for each call and disposed before standard error is
                // restored.
                using (var service = new QUASATORPointBankService())
                    return operation(service, data);
            }
            finally
            {
                Console.SetError(standardError);
                log = logWriter.ToString();
            }
        }

        public static T Call<T>(Func<IPointsBankImpl, ImplementationDataObject, T> operation, object methodData, params string[] attributes)
        {
            string log;
            return Call(operation, methodData, out log, attributes);
        }

        /// <summary>The status is errorField's code and status message, with its own detailed message unless others are given.</summary>
        public static void AssertStatus(string errorField, ServiceStatus status, params string[] detailedMessage)
        {
            // For SUCCESS, "0|The request was processed|Success" splits into code 0, status
            // message "Success" and the single detailed message "The request was processed", which
            // is expected only when no detailedMessage is passed.
            string[] parts = errorField.Split('|');
            Assert.Equal(int.Parse(parts[0]), status.StatusCode);
            Assert.Equal(parts[2], status.StatusMessage);
            Assert.Equal(detailedMessage.Length > 0 ? detailedMessage : new[] { parts[1] }, status.DetailedMessage);
        }

        /// <summary>
        /// Runs call with the service's settings changed ("Name=Value"), then puts them back. Mono builds AppSettings anew from
        /// its cached configuration at each read, so the change goes into that configuration's appSettings section.
        /// </summary>
        public static void WithSettings(Action call, params string[] settings)
        {
            // Reads the non-public static configSystem field of ConfigurationManager and its
            // non-public Configuration property. If either member is absent, reflection returns
            // null and this line throws.
            object configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var configuration = (Configuration)configSystem.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(configSystem);
            KeyValueConfigurationCollection appSettings = configuration.AppSettings.Settings;
            // Every named setting must already exist: an unknown name gives a null element, and
            // reading its Value on the next line throws before any value is changed.
            KeyValueConfigurationElement[] changed = settings.Select(setting => appSettings[setting.Split('=')[0]]).ToArray();
            string[] saved = changed.Select(element => element.Value).ToArray();
            for (int i = 0; i < settings.Length; i++)
                changed[i].Value = settings[i].Substring(settings[i].IndexOf('=') + 1);
            try
            {
                call();
            }
            finally
            {
                // Restored in finally, so a failed assertion inside call still leaves the original
                // values for later tests.
                for (int i = 0; i < settings.Length; i++)
                    changed[i].Value = saved[i];
            }
        }
    }

    /// <summary>Starts the provider stand-in (stubs/QuasatorProvider) for the tests, and stops it after them.</summary>
    public class ProviderFixture : IDisposable
    {
        readonly Process provider;

        public ProviderFixture()
        {
            // The provider's build folder is found by swapping tests/bin for
            // stubs/QuasatorProvider/bin in the test base directory, so ".../tests/bin/Debug/"
            // becomes ".../stubs/QuasatorProvider/bin/Debug/".
            string directory = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", "QuasatorProvider", "bin"));
            provider = Process.Start(new ProcessStartInfo("mono", "QuasatorProvider.exe")
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Reads the redirected standard output asynchronously so the provider never blocks on
            // a full output pipe.
            provider.BeginOutputReadLine();
            // The provider is expected to listen on the host and port of BasicMemberProfileUri.
            // The loop tries to connect every 200 ms; after 30 seconds the exception filter no
            // longer matches, the SocketException escapes, and the fixture fails.
            var uri = new Uri(ConfigurationManager.AppSettings["BasicMemberProfileUri"]);
            for (DateTime deadline = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
            {
                try
                {
                    using (new TcpClient(uri.Host, uri.Port))
                        return;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                }
            }
        }

        public void Dispose()
        {
            if (!provider.HasExited)
                provider.Kill();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("provider")] share one ProviderFixture instance, so the
    /// provider process is started once and killed after all of them.
    /// </summary>
    [CollectionDefinition("provider")]
    public class ProviderCollection : ICollectionFixture<ProviderFixture>
    {
    }

    /// <summary>A provider on localhost that answers every request with the one OTA response that it is given.</summary>
    sealed class AnsweringProvider : IDisposable
    {
        /// <summary>
        /// The port is fixed, so Start throws if another listener already holds this prefix.
        /// Response is read on the listener thread for each request, so set it before making the
        /// call it should answer.
        /// </summary>
        public const string Uri = "http://localhost:8766/QUASATOR/";
        readonly HttpListener listener = new HttpListener();
        public string Response;

        public AnsweringProvider()
        {
            listener.Prefixes.Add(Uri);
            listener.Start();
            new Thread(() =>
            {
                // The request body is never read, so every operation and path gets the same
                // answer. An HttpListenerException from GetContext ends the thread, and
                // IsBackground keeps the thread from holding the process open.
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    // Response is placed inside a SOAP Envelope and Body; the status stays at the
                    // default and no content type is set.
                    byte[] body = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                        + Response + "</soap:Body></soap:Envelope>");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
