/*
 * Marks a type as an experiment and holds its numeric id.
 */
using System;
using System.Linq;

namespace WombatLib
{
    [AttributeUsage(AttributeTargets.All)]
    public class WombatExperimentAttribute : Attribute
    {
        public readonly int ExperimentId;

        public WombatExperimentAttribute(int id)
        {
            this.ExperimentId = id;
        }
    }
}
