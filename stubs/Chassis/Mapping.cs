/*
 * Stand-in for the framework's mapping library, handing on to AutoMapper: each mapper config is an
 * AutoMapper profile, and the resolver maps with every registered config.
 */
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Mapping
{
    public interface IMapperConfig
    {
    }

    public interface IMapperResolver
    {
        T Map<T>(object source);
    }
}

namespace Braroro.Elvovia.TC.Libs.Mapping.AutoMapper
{
    public abstract class MapperConfigBase : Profile, IMapperConfig
    {
        protected MapperConfigBase()
        {
            this.OnRegisterMappings();
        }

        protected abstract void OnRegisterMappings();
    }

    public class MapperResolver : IMapperResolver
    {
        private readonly IMapper mapper;

        public MapperResolver(IEnumerable<IMapperConfig> configs)
        {
            this.mapper = new MapperConfiguration(expression => expression.AddProfiles(configs.OfType<Profile>())).CreateMapper();
        }

        public T Map<T>(object source) => this.mapper.Map<T>(source);
    }
}
