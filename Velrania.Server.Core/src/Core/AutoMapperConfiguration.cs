/*
 * Builds the global AutoMapper setup at startup: every Profile subclass found in this assembly is
 * created with its parameterless constructor and added to the static Mapper configuration.
 */
using AutoMapper;
using System;
using System.Linq;
using System.Web;

namespace Velrania.Server.Core
{
    public static class AutoMapperConfiguration
    {
        public static void Configure()
        {
            Mapper.Initialize(x => GetConfiguration(Mapper.Configuration));
        }

        private static void GetConfiguration(IConfiguration configuration)
        {
            var types = typeof (AutoMapperConfiguration).Assembly.GetTypes()
                .Where(x => typeof (Profile).IsAssignableFrom(x));

            foreach (var type in types)
            {
                configuration.AddProfile(Activator.CreateInstance(type) as Profile);
            }
        }   
    }
}
