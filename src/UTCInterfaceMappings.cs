/*
 * Declares this service's object mappings: a PlanInfo source can be mapped into PlanData,
 * StageData or StageTimes, each registered as a separate map.
 */
namespace Braroro.Elvovia.TC.Omnia.UTCInterface
{
    using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;
    using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
    using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;

    public class UTCInterfaceMappings : MapperConfigBase
    {
        protected override void OnRegisterMappings()
        {
            this.CreateMap<PlanInfo, PlanData>();
            this.CreateMap<PlanInfo, StageData>();
            this.CreateMap<PlanInfo, StageTimes>();
        }
    }
}
