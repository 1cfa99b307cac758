// Stand-in for the planning system's scripting API: what the host hands to a plug-in's Execute.
namespace VMS.TPS.Common.Model.API
{
    public class ScriptContext
    {
        public ScriptContext(Patient patient, StructureSet structureSet) { Patient = patient; StructureSet = structureSet; }

        public Patient Patient { get; private set; }
        public StructureSet StructureSet { get; private set; }
    }
}
