/*
 * Moves experiment choices between static enum fields and strings by reflection. Experiments are
 * static fields of a given type whose field type carries WombatExperimentAttribute, and their
 * options are that type's members marked with WombatExperimentOptionAttribute. One method writes
 * every experiment and its option ids into a request string. The other reads a reply and assigns
 * the chosen member to each matching field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WombatLib
{
    internal static class ExperimentHelper
    {
        /// <summary>
        /// For each experiment field it appends the id, an underscore, then each option id followed
        /// by a dash, then a dot: experiment 3 with options 1 and 2 gives "3_1-2-.". Options come
        /// in the order DeclaredMembers returns them. A type with no experiment fields gives an
        /// empty string, and any exception returns whatever was built so far.
        /// </summary>
        internal static String GetRequestString(Type experimentType)
        {
            String result = "";

            try
            {
                foreach (FieldInfo fieldInfo in experimentType.GetRuntimeFields() )
                {
                    if (fieldInfo.IsStatic)
                    {
                        Type subType = fieldInfo.FieldType;
                        TypeInfo typeInfo = subType.GetTypeInfo();

                        WombatExperimentAttribute expAttr = typeInfo.GetCustomAttribute<WombatExperimentAttribute>();
                        if (expAttr != null)
                        {
                            result += expAttr.ExperimentId + "_";
                            foreach (MemberInfo info in typeInfo.DeclaredMembers)
                            {
                                WombatExperimentOptionAttribute opAttr = info.GetCustomAttribute<WombatExperimentOptionAttribute>();
                                if (opAttr != null)
                                {
                                    result += opAttr.OptionId;
                                    result += "-";
                                }
                            }
                            result += ".";
                        }
                    }
                }
            }
            catch
            { 
                
            }
            return result;
        }


        /// <summary>
        /// Expects dot-separated "experiment-option" pairs: "3-2.5-1." sets experiment 3's field to
        /// its option 2 and experiment 5's field to its option 1. Experiment ids with no matching
        /// field, and option ids with no matching member, are skipped.
        /// </summary>
        internal static void ProcessResponseString(String response, Type experimentType)
        {
            Dictionary<long, FieldInfo> expFields = new Dictionary<long, FieldInfo>();
            

            try
            {
                foreach (FieldInfo fieldInfo in experimentType.GetRuntimeFields())
                {
                    if (fieldInfo.IsStatic)
                    {
                        Type subType = fieldInfo.FieldType;
                        TypeInfo typeInfo = subType.GetTypeInfo();

                        WombatExperimentAttribute expAttr = typeInfo.GetCustomAttribute<WombatExperimentAttribute>();
                        if (expAttr != null)
                        {
                            // If two fields share an experiment id, the one found later replaces
                            // the earlier one in the map.
                            expFields[expAttr.ExperimentId] = fieldInfo;
                        }
                    }
                }

                // RemoveEmptyEntries drops the empty piece after a trailing dot or between two
                // dots.
                String[] optionValues = response.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (String optionValue in optionValues)
                {
                    String[] valueSplit = optionValue.Split('-');
                    // A piece that is not a number, or has no dash, throws here, and the catch
                    // below ends parsing while keeping the fields already set.
                    long experimentId = long.Parse(valueSplit[0]);
                    long optionId = long.Parse(valueSplit[1]);
                    if (expFields.ContainsKey(experimentId))
                    {
                        foreach (MemberInfo info in expFields[experimentId].FieldType.GetTypeInfo().DeclaredMembers)
                        {
                            WombatExperimentOptionAttribute opAttr = info.GetCustomAttribute<WombatExperimentOptionAttribute>();
                            if (opAttr != null && opAttr.OptionId == optionId)
                            {
                                // The field is static, so the target is null; the option member's
                                // name is parsed into a value of its declaring enum, and the break
                                // keeps the first match.
                                expFields[experimentId].SetValue(null, Enum.Parse(info.DeclaringType, info.Name));
                                break;
                            }
                        }
                    }
                }
                
                
            }
            catch
            {
            }
            
        }
    }
}
