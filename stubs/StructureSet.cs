// Stand-in for the planning system's scripting API: the structures drawn on one image.
using System;
using System.Collections.Generic;

namespace VMS.TPS.Common.Model.API
{
    public class StructureSet
    {
        private readonly Patient patient;
        private readonly List<Structure> structures;

        public StructureSet(Patient patient, Image image, IEnumerable<Structure> structures)
        {
            this.patient = patient;
            Image = image;
            this.structures = new List<Structure>(structures);
        }

        public Image Image { get; private set; }
        public IEnumerable<Structure> Structures { get { return structures; } }

        /// <summary>
        /// This stub adds a structure even with an id already in use, which the real API refuses.
        /// </summary>
        public Structure AddStructure(string dicomType, string id)
        {
            if (!patient.CanModify) throw new InvalidOperationException("Modifications have not been started: call Patient.BeginModifications first.");
            var structure = new Structure(id, dicomType, Image);
            structures.Add(structure);
            return structure;
        }
    }
}
