using System;
using CylaLia.WebAPI;

namespace Backend.Tests
{
    /// <summary>The first step of the service's start (Main): the start options, which load the modules; once per run.</summary>
    public static class ServiceStart
    {
        private static readonly Lazy<bool> Loaded = new Lazy<bool>(() => { StartOptionFactory.Create(0); return true; });

        public static void Modules() => _ = Loaded.Value;
    }
}
