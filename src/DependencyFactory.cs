/*
 * Builds the service's dependency container in OnInitialize by registering configuration objects,
 * helper types, hosted tasks and services, a shared memory cache, the mapper configuration and two
 * host controllers. The plan ingestion broker is registered separately inside an initialize
 * action, because it needs the resolver, JSON serializer and Kafka configuration to be resolvable
 * first. Program hands the singleton factory instance to the chassis.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Braroro.Italia.TC.Libs.OmniaTcp;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.PubSub.Config;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Controllers;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Logic;
using Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Services;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Tasks;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface
{
    internal sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        protected override void OnInitialize()
        {
            this.RegisterConfig<ITaskAlignmentConfig, TaskAlignmentConfig>();
            this.RegisterConfig<ITaskStatusConfig, TaskStatusConfig>();
            this.RegisterConfig<ITaskMeasurementConfig, TaskMeasurementConfig>();
            this.RegisterConfig<ICheckPointOfSent, CheckPointOfSent>();

            this.RegisterConfig<IServiceConfig, CommandActivationServiceConfig>();
            this.RegisterConfig<IPlanIngestionServiceConfig, PlanIngestionServiceConfig>();

            RegisterType<ICheckPointManager, CheckPointManager>();

            RegisterTypeAsSingleton<IEvdavelBroker, EvdavelBroker>();
            RegisterType<IIPC, Braroro.Italia.TC.Libs.OmniaTcp.IPC>(); // ITA-TC OmniaTcp library
            RegisterType<IStatusMap, StatusMapImplementation>();

            // Register OmniaTcp Tasks, Services and HostControllers
            this.RegisterService<TaskAlignment>();
            this.RegisterService<TaskStatus>();
            this.RegisterService<TaskMeasurement>();
            this.RegisterService<CommandActivationService>();
            this.RegisterService<PlanIngestionService>();

            // The factory lambda creates one MemoryCache with default MemoryCacheOptions, shared
            // by every consumer as a singleton.
            this.RegisterTypeAsSingleton<IMemoryCache, MemoryCache>(() =>
                new MemoryCache(new MemoryCacheOptions()));
            
            // The mapping configuration is registered under its type's full name, passed as the
            // extra argument.
            this.RegisterTypeAsSingleton<IMapperConfig, UTCInterfaceMappings>(typeof(UTCInterfaceMappings).FullName);

            // These steps run only when the deferred action is invoked, not immediately, so the
            // resolver, serializer and Kafka configuration are looked up at that later point.
            this.AddInitializeAction(() =>
            {
                //Broker registration section
                var resolver = Resolve<IDependencyResolver>();
                var jsonSerializer = Resolve<IJsonSerializer>();
                // Serializing the resolved IKafkaConfiguration and deserializing it yields a new
                // concrete KafkaConfiguration object, which is then passed to ResolvePubSubClient.
                var kafkaConfig = jsonSerializer.Deserialize<KafkaConfiguration>(jsonSerializer.Serialize(resolver.Resolve<IKafkaConfiguration>()));
                // The broker is built once from that pub/sub client, the pub/sub config and the
                // same serializer.
                RegisterTypeAsSingleton<IPlanIngestionBroker, PlanIngestionBroker>(() =>
                    new PlanIngestionBroker(resolver.ResolvePubSubClient(kafkaConfig), resolver.Resolve<IPubSubConfig>(), jsonSerializer));
            });

            this.RegisterHostController<RegistryController>();
            this.RegisterHostController<DiagnosticController>();
        }
    }
}
