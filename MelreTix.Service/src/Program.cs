using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Threading;
using MelreTix.Service.Behaviors.EndpointBehaviors;
using MelreTix.Service.Channels.HLRest;
using MelreTix.Service.Channels.JsonpCallback;
using MelreTix.Service.Channels.OAuth;
using MelreTix.Service.Encoders;

namespace MelreTix.Service
{
    /// <summary>
    /// Start of the web service without IIS: opens ObvetroService at the appSetting
    /// service_address with one endpoint per reply format (json, xml, script, html), each behind
    /// the OAuth, high/low-method and JSONP channels and the multi-format encoder. It runs until
    /// the process is stopped; its id is in MelreTix.Service.lock beside the exe.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServiceHost host = Open();
            // The process id, for stopping: kill $(cat MelreTix.Service.lock)
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelreTix.Service.lock"), Process.GetCurrentProcess().Id.ToString());
            Console.WriteLine("MelreTix.Service listening on " + host.BaseAddresses[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>The service opened at service_address with its endpoints, as Main runs it.</summary>
        public static ServiceHost Open()
        {
            string address = ConfigurationManager.AppSettings["service_address"];
            if (string.IsNullOrEmpty(address))
            {
                throw new ConfigurationErrorsException("appSetting service_address (the service's base address) is missing.");
            }

            // The types ReturnData.Data carries besides the plug-ins' (Obvetro.Workflow.AppService's TaskEngine adds those), read by its KnownType method.
            var knownTypes = AppDomain.CurrentDomain.GetData("knownTypes") as System.Collections.Generic.Dictionary<string, Type> ?? new System.Collections.Generic.Dictionary<string, Type>();
            knownTypes["InstanceRecipientTask.List"] = typeof(Contracts.InstanceRecipientTask.List);
            knownTypes["ArrayOfArrayOfanyType"] = typeof(System.Collections.Generic.List<object[]>);
            knownTypes["DataItemsContainer"] = typeof(Obvetro.Workflow.AppService.DataItemsContainer);
            AppDomain.CurrentDomain.SetData("knownTypes", knownTypes);
            // The task templates (plugins_path), loaded once at start as the task processor loads them: posted task
            // actions are read with the types they register, and the task type lists read them.
            new Obvetro.Workflow.AppService.TaskEngine(null).LoadTaskTypes();

            // ServiceHost, not WebServiceHost: ObvetroService implements two contracts (IObvetroService),
            // and Mono's WebServiceHost then refuses to open without an endpoint at the base address.
            var host = new ServiceHost(typeof(ObvetroService), new Uri(address));
            foreach (string format in new[] { "json", "xml", "script", "html" })
            {
                var binding = new CustomBinding(
                    new OAuthBindingElement(),
                    new HLBindingElement(),
                    new JsonpCallbackBindingElement(),
                    new MultiMessageEncodingBindingElement(),
                    new HttpTransportBindingElement { ManualAddressing = true, MaxReceivedMessageSize = 50000000 });

                // Mono has no OutgoingWebResponseContext.Format, so each endpoint carries the
                // reply format of its path segment.
                host.AddServiceEndpoint(typeof(IRestService), binding, format).Behaviors.Add(new RestWebHttpBehavior
                {
                    DefaultOutgoingResponseFormat = format == "json" || format == "script" ? WebMessageFormat.Json : WebMessageFormat.Xml
                });
            }

            host.Open();
            return host;
        }
    }
}
