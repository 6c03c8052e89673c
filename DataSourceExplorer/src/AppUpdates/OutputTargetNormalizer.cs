/*
 * Produces output-target definitions whose name, target system, normalization mode, collections
 * and object types all hold usable values. NormalizeTarget builds a fresh copy and leaves its
 * input untouched, while EnsureDefaults patches an existing instance in place. Both apply the same
 * fallbacks and send every object type through ResolveObjectType, which checks it against the
 * connector preset found for the target system.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataSourceExplorer;

namespace AppUpdates
{
    internal static class OutputTargetNormalizer
    {
        /// <summary>
        /// Returns a new instance on every call, so callers can edit the result without affecting
        /// source; a null source yields a default target with a freshly generated id.
        /// </summary>
        public static OutputTargetDefinition NormalizeTarget(OutputTargetDefinition? source)
        {
            if (source == null)
            {
                return new OutputTargetDefinition();
            }

            // TargetSystem is settled here, before the object loop, because each object type is
            // resolved against it; a blank system therefore resolves types against "Warehouse".
            OutputTargetDefinition normalized = new OutputTargetDefinition
            {
                Id = string.IsNullOrWhiteSpace(source.Id) ? Guid.NewGuid().ToString("D") : source.Id,
                Name = string.IsNullOrWhiteSpace(source.Name) ? "New Target" : source.Name,
                TargetSystem = string.IsNullOrWhiteSpace(source.TargetSystem) ? "Warehouse" : source.TargetSystem,
                Objects = new ObservableCollection<OutputTargetObjectDefinition>(),
                NormalizationMode = string.IsNullOrWhiteSpace(source.NormalizationMode) ? "Balanced" : source.NormalizationMode,
                Relationships = new ObservableCollection<OutputTargetRelationshipDefinition>((source.Relationships ?? new ObservableCollection<OutputTargetRelationshipDefinition>()).Where(a => a != null).Select(a => a.DeepClone()))
            };
            // Null relationships, objects and mappings are dropped rather than copied, so the result
            // never contains null entries.
            foreach (OutputTargetObjectDefinition? o in source.Objects ?? new ObservableCollection<OutputTargetObjectDefinition>())
            {
                if (o == null)
                {
                    continue;
                }

                // Objects are rebuilt field by field rather than through DeepClone so that a blank
                // name or unknown type gets replaced, whereas mappings are copied as they are.
                OutputTargetObjectDefinition clonedObject = new OutputTargetObjectDefinition
                {
                    Name = string.IsNullOrWhiteSpace(o.Name) ? "NewObject" : o.Name,
                    ObjectType = ResolveObjectType(normalized.TargetSystem, o.ObjectType),
                    Mappings = new ObservableCollection<OutputTargetFieldMapping>()
                };
                foreach (OutputTargetFieldMapping? mapping in o.Mappings ?? new ObservableCollection<OutputTargetFieldMapping>())
                {
                    if (mapping == null)
                    {
                        continue;
                    }
                    clonedObject.Mappings.Add(mapping.DeepClone());
                }
                normalized.Objects.Add(clonedObject);
            }

            return normalized;
        }

        /// <summary>
        /// Mutates target in place; null entries in Objects are skipped but stay in the list, and
        /// Relationships is only created when null, its items untouched.
        /// </summary>
        public static void EnsureDefaults(OutputTargetDefinition? target)
        {
            if (target == null)
            {
                return;
            }

            target.Id = string.IsNullOrWhiteSpace(target.Id) ? Guid.NewGuid().ToString("D") : target.Id;
            target.Name = string.IsNullOrWhiteSpace(target.Name) ? "New Target" : target.Name;
            // Must run before the loop, which resolves every object type against this value.
            target.TargetSystem = string.IsNullOrWhiteSpace(target.TargetSystem) ? "Warehouse" : target.TargetSystem;
            target.Objects ??= new ObservableCollection<OutputTargetObjectDefinition>();
            target.NormalizationMode = string.IsNullOrWhiteSpace(target.NormalizationMode) ? "Balanced" : target.NormalizationMode;
            target.Relationships ??= new ObservableCollection<OutputTargetRelationshipDefinition>();
            foreach (OutputTargetObjectDefinition item in target.Objects.Where(a => a != null))
            {
                item.Name = string.IsNullOrWhiteSpace(item.Name) ? "NewObject" : item.Name;
                item.ObjectType = ResolveObjectType(target.TargetSystem, item.ObjectType);
                item.Mappings ??= new ObservableCollection<OutputTargetFieldMapping>();
            }
        }

        /// <summary>
        /// Trims objectType and, when a preset exists for targetSystem, returns the preset's entry
        /// matched case-insensitively, so " view " becomes the preset's own spelling such as
        /// "View"; any other value becomes the preset's DefaultObjectType. Without a preset the
        /// trimmed text is kept and only a blank value becomes "Table".
        /// </summary>
        internal static string ResolveObjectType(string targetSystem, string objectType)
        {
            string text = (objectType ?? string.Empty).Trim();
            ConnectorProfile? schemaForTargetSystem = DataSourceRegistry.FindPreset(targetSystem);
            if (schemaForTargetSystem == null)
            {
                return (string.IsNullOrWhiteSpace(text) ? "Table" : text);
            }

            return schemaForTargetSystem.ObjectTypes.FirstOrDefault(a => string.Equals(a, text, StringComparison.OrdinalIgnoreCase)) ?? schemaForTargetSystem.DefaultObjectType;
        }
    }
}
