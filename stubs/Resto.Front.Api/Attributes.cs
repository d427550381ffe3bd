/*
 * Stand-in for the front's plugin SDK (Resto.Front.Api.Attributes): the licence module a plugin
 * is bound to.
 */
using System;

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}
