/*
 * Tests Script.CreateLatticeStructure on an empty structure set: it adds one structure holding
 * every sphere, and refuses an empty center list without adding anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VMS.TPS.Common.Model.API;
using VMS.TPS.Common.Model.Types;
using Xunit;

namespace VMS.TPS
{
    public class ScriptTests
    {
        [Fact]
        public void CreateWritesEverySphereIntoOneNewStructure()
        {
            var patient = new Patient();
            var structureSet = new StructureSet(patient, LatticeContourWriterTests.AxialCt(), new Structure[0]);
            var centers = new List<VVector> { new VVector(0, 0, 0), new VVector(30, 0, 5) };

            // The patient never begins modifications here, so for AddStructure to pass,
            // CreateLatticeStructure has to call BeginModifications itself.
            Structure lattice = Script.CreateLatticeStructure(patient, structureSet, centers, 7.5);

            Assert.Same(lattice, structureSet.Structures.Single());
            Assert.True(lattice.IsPointInsideSegment(centers[0]));
            Assert.True(lattice.IsPointInsideSegment(centers[1]));
            // (15, 0, 2.5) lies about 15.2 mm from each center, well beyond the 7.5 mm radius.
            Assert.False(lattice.IsPointInsideSegment(new VVector(15, 0, 2.5)));
        }

        [Fact]
        public void CreateRefusesBeforeAnySphereIsComputed()
        {
            var patient = new Patient();
            var structureSet = new StructureSet(patient, LatticeContourWriterTests.AxialCt(), new Structure[0]);

            Assert.Throws<InvalidOperationException>(() => Script.CreateLatticeStructure(patient, structureSet, new List<VVector>(), 7.5));
            // The refusal comes before AddStructure, so the set stays empty.
            Assert.Empty(structureSet.Structures);
        }
    }
}
