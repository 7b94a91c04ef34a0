/*
 * Stand-in for the microservice chassis: the start of the service. It reads appsettings.json beside
 * the built service (with environment and command-line overrides), registers the chassis' own parts
 * in the factory, initialises it, and runs an ASP.NET Core web host listening where the Urls setting
 * says: the registered controllers, created by the container, with the "allowAny" CORS policy, and
 * the registered services, started and stopped by the host.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Unity;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.IO;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Alarms;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataLayer.ControllerSupportedCommands;
using Braroro.Elvovia.TC.Libs.DataLayer.Diagnostic;
using Braroro.Elvovia.TC.Libs.DataLayer.Measuring;
using Braroro.Elvovia.TC.Libs.DataLayer.UTCInterface;
using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.PubSub.Config;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class ServiceProgram
    {
        public static Task Main(DependencyFactoryBase factory) => Build(factory).RunAsync();

        public static WebApplication Build(DependencyFactoryBase factory, params string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            factory.Configuration = builder.Configuration;
            RegisterChassis(factory);
            factory.Initialize();

            var mvc = builder.Services.AddControllers();
            foreach (var type in factory.ControllerTypes)
            {
                if (!mvc.PartManager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == type.Assembly))
                {
                    mvc.AddApplicationPart(type.Assembly);
                }

                builder.Services.AddTransient(type, provider => factory.Container.Resolve(type));
            }

            mvc.AddControllersAsServices();
            builder.Services.AddCors(options => options.AddPolicy("allowAny", policy => policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));
            foreach (var name in factory.ServiceNames)
            {
                builder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(provider => factory.Resolve<IHostedService>(name));
            }

            var app = builder.Build();
            app.UseCors("allowAny");
            app.MapControllers();
            return app;
        }

        private static void RegisterChassis(DependencyFactoryBase factory)
        {
            factory.RegisterTypeAsSingleton<IJsonSerializer, JsonNetSerializer>();
            factory.RegisterTypeAsSingleton<IFileHelper, FileHelper>();
            factory.RegisterTypeAsSingleton<IMapperResolver, MapperResolver>(() => new MapperResolver(factory.Container.ResolveAll<IMapperConfig>()));
            factory.RegisterConfig<IKafkaConfiguration, KafkaConfiguration>();
            factory.RegisterConfig<IPubSubConfig, PubSubConfig>();
            factory.RegisterTypeAsSingleton<IPubSubClient, IPubSubClient>(() =>
                factory.ResolvePubSubClient((KafkaConfiguration)factory.Resolve<IKafkaConfiguration>()));

            factory.Container.RegisterInstance(new ArchiveFile(factory.Configuration["Archive:File"]));
            factory.RegisterType<IAssetAgent, AssetAgent>();
            factory.RegisterType<IMeasurementAgent, MeasurementAgent>();
            factory.RegisterType<IDiagnosticAgent, DiagnosticAgent>();
            factory.RegisterType<IAlarmAgent, AlarmAgent>();
            factory.RegisterType<ISupportedCommandsAgent, SupportedCommandsAgent>();
            factory.RegisterType<IUTCInterfaceAgent, UTCInterfaceAgent>();
        }
    }
}
