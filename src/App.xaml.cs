using log4net;
using MobileConcepts.Components.Http;
using MobileConcepts.Components.SSLCertificatePinning;
using MobileConcepts.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WebInstaller.MetaData;
using WebInstaller.Translations;
using WebInstaller.Tracking.Events;
using WebInstaller.Views;
using log4net.Config;
using log4net.Appender;
using Sentry;
using WebInstaller.Helpers;
using WebInstaller.Theming;
using System.Windows.Media.Animation;
using MobileConcepts.Components.Http.DnsCache;
using Dashboard.Contracts.API.ApiClasses;
using Dashboard.Contracts.API.OAuth;
using Dashboard.Mixpanel;
using Dashboard.MPAHelper.Tracking;
using WebInstaller.Properties;

namespace WebInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [STAThread]
        public static void Main()
        {
            SetupCrashReporting();
            Globals.TrackingInitializer = new TrackingInitializer<WebInstallerClickData>();
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        private static void SetupCrashReporting()
        {
            //Add Sentry
            SentrySdk.Init(options =>
            {
                options.Dsn = "https://SENTRY_PUBLIC_KEY_PLACEHOLDER@sentry.vpnvendor.example/20";
#if DEBUG
                options.Environment = "Development";
#else
            options.Environment = "Live";
#endif
                options.Release = HelperFunctions.AppVersion.ToString();
                   options.SetBeforeSend((SentryEvent sentryEvent) =>
                {
                    sentryEvent.ServerName = string.Empty;
                    if (!string.IsNullOrEmpty(sentryEvent.Contexts.Device.Name))
                    {
                        sentryEvent.Contexts.Device.Name = string.Empty;
                    }
                    sentryEvent.User.Username = HelperFunctions.RandomString(20);
                    return sentryEvent;
                });
             });
            

                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    if (args.ExceptionObject is Exception exception)
                    {
                        SentrySdk.CaptureException(exception);
                        Views.MainWindow.Log?.Error(HelperFunctions.ExceptionDetails(exception));
                        string text = HelperFunctions.ExceptionDetails(exception);
                        string errFile = HelperFunctions.GetTempFile(".raised.txt", false);
                        File.WriteAllText(errFile, text);
                    }
                };
                TaskScheduler.UnobservedTaskException += (sender, args) =>
                {
                    AggregateException exception = args.Exception;
                    SentrySdk.CaptureException(exception);
                    string text = exception != null ? HelperFunctions.ExceptionDetails(exception) : null;
                     Views.MainWindow.Log?.Error(HelperFunctions.ExceptionDetails(exception));
                     string errFile = HelperFunctions.GetTempFile(".raised.txt", false);
                     File.WriteAllText(errFile, text);
                 };
            
            
        }


    

    
        

        #region Api export from CGTray

        public static async Task<bool> SetupDnsResolverAndTestApi()
        {
            ServerCertificateValidation.EnableValidation();

            CgApiGlobalOAuthData.OAuthRequestInfos = new OAuthRequestInfos
            {
                BaseUri = new Uri("https://api.vpnvendor.example/cg/")
            };

                var dashIpv41 = IPAddress.Parse(Settings.Default.DashIpv41);
                var dashIpv42 = IPAddress.Parse(Settings.Default.DashIpv42);
               
                foreach (string cgDomain in new[]
                {
                    "beta-api.vpnvendor.example",
                    "api.vpnvendor.example",
                    "rest.vpnvendor.example",
                    "dip.vpnvendor.example",
                    "download.vpnvendor.example",
                    "beta-www.vpnvendor.example",
                    "payment.vpnvendor.example",
                    "mp-feedback.vpnvendor.example",
                    "status.vpnvendor.example",
                    "test.vpnvendor.example"
                })
                {
                    DnsStaticResolver.AddStaticEntry(cgDomain, dashIpv41);
                    DnsStaticResolver.AddStaticEntry(cgDomain, dashIpv42);
                }


                var metaDataEntries =
                    GetMetaDataEntries(Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("WebInstaller.MetaData.metaServers.json"));

                SetupMetaDataApiServers(metaDataEntries, new List<string>
                {
                    "rest.vpnvendor.example",
                    "api.vpnvendor.example",
                    "beta-api.vpnvendor.example",
                    "dead-api.vpnvendor.example"
                });
                SetupMetaDataApiServers(metaDataEntries, new List<string>
                {
                    "dead-download.vpnvendor.example",
                    "download.vpnvendor.example"
                }, new RewriteEntry("/(.*)", "/download/$1"));
                SetupMetaDataApiServers(metaDataEntries, new List<string>
                {
                    "dead-mp-feedback.vpnvendor.example",
                    "mp-feedback.vpnvendor.example"
                }, new RewriteEntry("/(.*)", "/mpfeedback/$1"));

               DnsCachingWebClient.EnableDnsCaching = true;
               DnsCachingWebClient.UsedResolverType = DnsResolverType.Dynamic;
               JsonOAuthRestClient.AutoEnableDnsCaching = false;


                var pingCall = new CgApiPing
                {
                    RequestRetryCount = 0,
                    Timeout = 3000
                };

               Views.MainWindow.Log?.Info(
                    $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching}");

                var isReachable = await pingCall.Fetch();

               Views.MainWindow.Log?.Info(isReachable
                    ? $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching} succeeded!"
                    : $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching} failed!");

                if (!isReachable)
                {
                    DnsCachingWebClient.EnableDnsCaching = false;
                    DnsCachingWebClient.UsedResolverType = DnsResolverType.Dynamic;

                   Views.MainWindow.Log?.Info(
                        $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching}");

                    isReachable = await pingCall.Fetch();

                   Views.MainWindow.Log?.Info(isReachable
                        ? $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching} succeeded!"
                        : $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching} failed!");
                }

                if (!isReachable)
                {
                    DnsCachingWebClient.EnableDnsCaching = true;
                    DnsCachingWebClient.UsedResolverType = DnsResolverType.Meta;

                   Views.MainWindow.Log?.Info(
                        $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching}");

                    isReachable = await pingCall.Fetch();

                   Views.MainWindow.Log?.Info(isReachable
                        ? $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching} succeeded!"
                        : $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching} failed!");
                }


                if (!isReachable)
                {
                    DnsCachingWebClient.EnableDnsCaching = true;
                    DnsCachingWebClient.UsedResolverType = DnsResolverType.Static;

                   Views.MainWindow.Log?.Info(
                        $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching}");

                    isReachable = await pingCall.Fetch();

                   Views.MainWindow.Log?.Info(isReachable
                        ? $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching} succeeded!"
                        : $"Probing with {DnsCachingWebClient.UsedResolverType} and DNS caching {DnsCachingWebClient.EnableDnsCaching} failed!");
                }

                JsonOAuthRestClient.AutoEnableDnsCaching = true;
            

            if (isReachable)
            {
                Views.MainWindow.Log?.Info("API is reachable by:");
                Views.MainWindow.Log?.Info($"DnsCaching: {DnsCachingWebClient.EnableDnsCaching}");

                if (DnsCachingWebClient.EnableDnsCaching)
                {
                    Views.MainWindow.Log?.Info($"Resolver: {DnsCachingWebClient.LastWorkingResolver}");
                }
            }

            return isReachable;
        }

        private static List<MetaDataEntry> GetMetaDataEntries(Stream resourceStream)
        {
            using (resourceStream)
            {
                if (resourceStream == null)
                {
                    return null;
                }

                using (var reader = new StreamReader(resourceStream))
                {
                    var serializer = new JsonSerializer();
                    try
                    {
                        return ((Dictionary<string, string[]>)serializer.Deserialize(reader,
                                typeof(Dictionary<string, string[]>)))
                            .Select(x => new MetaDataEntry(x.Key, x.Value.ToList()))
                            .ToList();
                    }
                    catch (Exception)
                    {
                        return null;
                    }

                    // Parsing the metaServers.json
                }
            }
        }

        private static void SetupMetaDataApiServers(IList<MetaDataEntry> entries, IEnumerable<string> metaDomains,
            RewriteEntry rewriteEntries = null)
        {
            try
            {
                foreach (var cgDomain in metaDomains)
                {
                    foreach (var metaDataEntry in entries)
                    {
                        foreach (var ip in metaDataEntry.Ipv4Addresses)
                        {
                            if (IPAddress.TryParse(ip, out var ipAddress))
                            {
                                DnsMetaResolver.AddStaticEntry(cgDomain, metaDataEntry.CountryCode.ToUpper(), rewriteEntries,
                                    ipAddress);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion


    }
}
