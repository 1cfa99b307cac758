// Stand-in for the planning system's scripting API: a patient whose data may be changed only after BeginModifications.
namespace VMS.TPS.Common.Model.API
{
    public class Patient
    {
        internal bool CanModify { get; private set; }

        public void BeginModifications() { CanModify = true; }
    }
}
