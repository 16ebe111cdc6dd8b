/*
 * Marks an enum member as an experiment option with an id.
 */
using System;

namespace WombatLib
{
    public class WombatExperimentOptionAttribute : Attribute
    {
        public readonly int OptionId;

        public WombatExperimentOptionAttribute(int id)
        {
            this.OptionId = id;
        }
    }
}
