// Stand-in for the planning system's scripting API: marks a plug-in assembly and whether it writes.
using System;

namespace VMS.TPS.Common.Model.API
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ESAPIScriptAttribute : Attribute
    {
        public bool IsWriteable { get; set; }
    }
}
