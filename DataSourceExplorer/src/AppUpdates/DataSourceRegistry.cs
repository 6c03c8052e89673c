/*
 * Catalogs the data-source presets a package can target and answers per-target questions from
 * them: default and allowed object types, port, category, data source type, badge, and which
 * writer technology serves a destination. Lookups go through FindPreset, which normalizes the
 * given name and follows one alias hop before reading the preset index. GetName then gives the
 * canonical preset name that the technology sets are keyed on. GetProfile maps that name to a
 * DestinationDescriptor, and the technology, label, help, tip, certification and deployability
 * helpers branch on its Technology. All tables are static readonly fields, built once during type
 * initialization in declaration order from the preset array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataSourceExplorer;

namespace AppUpdates
{
    /// <summary>
    /// Central catalog for data-source technologies and target-system presets.
    /// Keeps these valid choices aligned across GUI, configuration, and dispatch.
    /// </summary>
    internal static class DataSourceRegistry
    {
        /// <summary>
        /// Passes its arguments straight to the ConnectorProfile constructor. Each row of the
        /// preset table then reads as name, category, default object type, data source type,
        /// default port, badge, and then the object types the preset allows.
        /// </summary>
        private static ConnectorProfile CreatePreset(string name, string category, string defaultObjectType, DataSourceType dataSourceType, string defaultPort, string badge, params string[] objectTypes)
        {
            return new ConnectorProfile(name, category, defaultObjectType, dataSourceType, defaultPort, badge, objectTypes);
        }

        /// <summary>
        /// Destination write modes: ReplaceClear empties each destination object before writing;
        /// Route writes every object through its own destination route.
        /// </summary>
        public const string WriteModeReplaceClear = "ReplaceClear";
        public const string WriteModeRoute = "Route";

        /// <summary>
        /// Returns a new two-element array on each call, with ReplaceClear first and Route second.
        /// </summary>
        public static IReadOnlyList<string> GetSupportedWriteModes(string? targetSystem) => new[] { WriteModeReplaceClear, WriteModeRoute };

        /// <summary>
        /// The generic preset: a target that names no particular database. It is also the default
        /// target system of new output targets.
        /// </summary>
        public static string NoDatabaseName => Localization.ResourceStrings.Dz();
        /// <summary>
        /// Same value as NoDatabaseName, the name of the last preset in the table. That preset is
        /// in none of the technology sets, so GetProfile gives the default target the Gateway
        /// descriptor and IsExecutableDeploymentTarget returns false for it.
        /// </summary>
        public static string DefaultTargetSystem => NoDatabaseName;

        /// <summary>
        /// Recommended deployable destinations: a relational server for packages of mostly
        /// relational and warehouse sources, a document store for the rest.
        /// </summary>
        public static string DefaultRecommendedTargetSystem => Localization.ResourceStrings.eD();
        /// <summary>
        /// Both recommended names are names of presets listed in nativeTargets. GetProfile
        /// therefore reports Native for each, and IsExecutableDeploymentTarget returns true for
        /// both.
        /// </summary>
        public static string AlternateRecommendedTargetSystem => Localization.ResourceStrings.Fg();

        /// <summary>The object type a destination takes when its target allows none: the default type.</summary>
        public static string ExecuteTypeValue => Localization.ResourceStrings.CP();

        /// <summary>
        /// Categories as the preset table names them: relational databases, warehouses, business
        /// applications, NoSQL stores (document, key-value and search) and local files. Embedded
        /// databases are listed among the relational ones, so that category has no preset.
        /// </summary>
        public static string CategoryRelational => Localization.ResourceStrings.eb();
        /// <summary>
        /// Returns eH(), the category string used by the warehouse rows of the preset table.
        /// </summary>
        public static string CategoryWarehouse => Localization.ResourceStrings.eH();
        /// <summary>
        /// CategoryCloud returns dK(), the same string HasCategory compares against, so HasCategory
        /// is true only for presets in this category.
        /// </summary>
        public static string CategoryCloud => Localization.ResourceStrings.dK();
        public const string CategoryEmbedded = "Embedded";
        public static string CategoryDocument => Localization.ResourceStrings.FH();
        /// <summary>
        /// CategoryDocument, CategoryKeyValue and CategorySearch all return FH(). A comparison
        /// against any of the three accepts the same presets and cannot tell these kinds apart.
        /// </summary>
        public static string CategoryKeyValue => Localization.ResourceStrings.FH();
        public static string CategorySearch => Localization.ResourceStrings.FH();
        public static string CategoryLocal => Localization.ResourceStrings.fi();
        /// <summary>
        /// CategoryLocal and CategoryFile both return fi(). That is the category of the rows whose
        /// data source types are FileSystem, Ftp, Sftp and Excel.
        /// </summary>
        public static string CategoryFile => Localization.ResourceStrings.fi();

        /// <summary>
        /// Exposes the preset array in table order, with the generic preset last.
        /// </summary>
        public static IReadOnlyList<ConnectorProfile> Presets => presets;

        /// <summary>
        /// Holds each distinct object type across all presets, compared case-insensitively, in the
        /// order first met while walking the table.
        /// </summary>
        public static IReadOnlyList<string> AllObjectTypes => allObjectTypes;

        /// <summary>
        /// Resolves a target-system name to its preset, or returns null when the name is blank or
        /// matches nothing. The per-target lookups below all start here, so names match while
        /// ignoring case, spaces and punctuation.
        /// </summary>
        public static ConnectorProfile FindPreset(string targetSystem)
        {
            // Blank or null input returns null before normalizing. GetName and GetBadge then fall
            // back to the trimmed input itself.
            if (string.IsNullOrWhiteSpace(targetSystem))
                return null;

            // Normalizing makes "Foo-Bar 2" and "foobar2" the same key. The keys in presetsByKey
            // and aliases were normalized the same way when the tables were built, so both sides
            // compare alike.
            string key = NormalizeKey(targetSystem);
            // An alias replaces the key once, and the replacement is not looked up in aliases
            // again. An alias must therefore point straight at a preset name, not at another
            // alias.
            if (aliases.TryGetValue(key, out string aliasKey))
                key = aliasKey;

            // A key matching neither an alias nor a preset yields null. Callers turn that null
            // into their own fallback value.
            return presetsByKey.TryGetValue(key, out ConnectorProfile profile) ? profile : null;
        }

        public static string GetDefaultObjectType(string targetSystem)
        {
            // Unknown or blank targets get CP(), the same value ExecuteTypeValue returns.
            return FindPreset(targetSystem)?.DefaultObjectType ?? Localization.ResourceStrings.CP();
        }

        public static IReadOnlyList<string> GetObjectTypes(string targetSystem)
        {
            // Unknown targets borrow the list of the preset named Dz(), the generic row, whose
            // list holds every type any row uses. If that row were removed, FindPreset would
            // return null here and the call would throw NullReferenceException.
            return FindPreset(targetSystem)?.ObjectTypes ?? FindPreset(Localization.ResourceStrings.Dz()).ObjectTypes;
        }

        public static bool SupportsObjectType(string targetSystem, string objectType)
        {
            // Known targets accept only their listed types, matched ignoring case. Unknown or
            // blank targets accept any object type, because FindPreset's null falls through to the
            // ?? true; for example, SupportsObjectType("no such target", "x") returns true.
            return FindPreset(targetSystem)?.ObjectTypes.Any(candidate => string.Equals(candidate, objectType, StringComparison.OrdinalIgnoreCase)) ?? true;
        }

        public static string GetDefaultPort(string targetSystem)
        {
            // Unknown targets have no default port and get an empty string rather than null.
            return FindPreset(targetSystem)?.DefaultPort ?? string.Empty;
        }

        public static string GetCategory(string targetSystem)
        {
            // Unknown targets give a null category, which becomes an empty string here.
            var category = FindPreset(targetSystem)?.Category ?? string.Empty;
            // The generic row's category is Dz(), the same string as its name, and no other row
            // uses it. Blanking it gives the generic preset the same empty category as an unknown
            // target.
            return string.Equals(category, Localization.ResourceStrings.Dz(), System.StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : category;
        }

        public static DataSourceType GetDataSourceType(string targetSystem)
        {
            // Unknown targets map to DataSourceType.Generic, the value the generic row also
            // carries. Rows can share a type, too: three rows use DataSourceType.Excel.
            return FindPreset(targetSystem)?.DataSourceType ?? DataSourceType.Generic;
        }

        public static bool HasCategory(string targetSystem)
        {
            // Compares the preset's category with dK(), the value CategoryCloud returns, ignoring
            // case. Unknown targets give a null category, so they return false.
            return string.Equals(FindPreset(targetSystem)?.Category, Localization.ResourceStrings.dK(), System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool Exists(string targetSystem)
        {
            // True for preset names and for every alias in the aliases table, since both resolve
            // through FindPreset.
            return FindPreset(targetSystem) != null;
        }

        public static string GetName(string targetSystem)
        {
            // Returns the canonical preset name when the input or an alias resolves; otherwise
            // returns the input trimmed, and null gives an empty string. The technology sets hold
            // canonical names, so " foo bar " reaches a preset named "Foo Bar" only through this
            // step.
            return FindPreset(targetSystem)?.Name ?? (targetSystem ?? string.Empty).Trim();
        }

        /// <summary>
        /// Picks the destination writer descriptor by testing the canonical name against the
        /// technology sets in a fixed order. A name found in more than one set takes the first
        /// match.
        /// </summary>
        public static DestinationDescriptor GetProfile(string targetSystem)
        {
            // Uses the canonical name, so an alias reaches the same descriptor as the preset it
            // points to.
            var name = GetName(targetSystem);
            // Native is tested first, so a name placed in both nativeTargets and another set is
            // treated as Native.
            if (nativeTargets.Contains(name))
            {
                return new DestinationDescriptor(DestinationWriterTechnology.Native, Localization.ResourceStrings.dk(), Localization.ResourceStrings.dL());
            }
            // ODBC is tested second, against odbcTargets, which was built from
            // odbcDatabaseTargets.
            if (odbcTargets.Contains(name))
            {
                return new DestinationDescriptor(DestinationWriterTechnology.Odbc, Localization.ResourceStrings.dl(), Localization.ResourceStrings.dM());
            }
            // The REST descriptor's first text depends on IsStandardTarget. Names in
            // customApiTargets, all of which are also REST targets, get dm(); the rest get dN().
            if (restApiTargets.Contains(name))
            {
                return new DestinationDescriptor(DestinationWriterTechnology.RestApi, IsStandardTarget(name) ? Localization.ResourceStrings.dN() : Localization.ResourceStrings.dm(), Localization.ResourceStrings.dn());
            }
            // Object stores are tested after REST and before files.
            if (objectStoreTargets.Contains(name))
            {
                return new DestinationDescriptor(DestinationWriterTechnology.ObjectStore, Localization.ResourceStrings.dO(), Localization.ResourceStrings.@do());
            }
            if (fileTargets.Contains(name))
            {
                return new DestinationDescriptor(DestinationWriterTechnology.File, Localization.ResourceStrings.dP(), Localization.ResourceStrings.dp());
            }
            // Names in none of the five sets fall to Gateway. These are the generic preset,
            // unknown targets, and preset rows not listed in any set.
            return new DestinationDescriptor(DestinationWriterTechnology.Gateway, Localization.ResourceStrings.dQ(), Localization.ResourceStrings.dq());
        }

        public static string GetTechnologyName(string targetSystem)
        {
            // Returns the raw resource string for the technology, while GetTechnologyLabel passes
            // its key through LocalizationManager.Instance.
            switch (GetProfile(targetSystem).Technology)
            {
                case DestinationWriterTechnology.Native:
                    return Localization.ResourceStrings.dR();
                case DestinationWriterTechnology.Odbc:
                    return Localization.ResourceStrings.dr();
                case DestinationWriterTechnology.RestApi:
                    return Localization.ResourceStrings.dS();
                case DestinationWriterTechnology.ObjectStore:
                    return Localization.ResourceStrings.ds();
                case DestinationWriterTechnology.File:
                    return Localization.ResourceStrings.CV();
                default:
                    return Localization.ResourceStrings.dT();
            }
        }

        public static string GetCapabilities(string targetSystem)
        {
            // Capabilities and connection hints come from the same descriptor, so they follow the
            // same set order as GetProfile.
            return GetProfile(targetSystem).Capabilities;
        }

        public static string GetConnectionHint(string targetSystem)
        {
            return GetProfile(targetSystem).ConnectionHint;
        }

        public static string GetTechnologyLabel(string targetSystem)
        {
            // Each branch reads a localized string by key from LocalizationManager.Instance. The
            // default arm covers Gateway and any technology value not named above.
            switch (GetProfile(targetSystem).Technology)
            {
                case DestinationWriterTechnology.Native:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dt()];
                case DestinationWriterTechnology.Odbc:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dU()];
                case DestinationWriterTechnology.RestApi:
                    return LocalizationManager.Instance[Localization.ResourceStrings.du()];
                case DestinationWriterTechnology.ObjectStore:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dV()];
                case DestinationWriterTechnology.File:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dv()];
                default:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dW()];
            }
        }

        /// <summary>
        /// A generated package writes straight into native, ODBC and file destinations; the other
        /// technologies get nothing generated for a route into them.
        /// </summary>
        public static bool IsExecutableDeploymentTarget(string targetSystem)
        {
            // Deployability depends on the technology alone. The generic default target resolves
            // to Gateway and returns false, while a name in odbcDatabaseTargets resolves to Odbc
            // and returns true.
            return GetProfile(targetSystem).Technology is DestinationWriterTechnology.Native or DestinationWriterTechnology.Odbc or DestinationWriterTechnology.File;
        }

        public static string GetGenerationMethodLabel(string targetSystem)
        {
            // The enum member name becomes part of the localization key; an ODBC target, for
            // example, looks up "DeployExport.GenerationMethod.Odbc". Renaming an enum member
            // changes the key it needs.
            return LocalizationManager.Instance["DeployExport.GenerationMethod." + GetProfile(targetSystem).Technology];
        }

        /// <summary>Native and file writers are certified; ODBC depends on the driver; the rest are drafts.</summary>
        public static string GetCertificationLevelLabel(string targetSystem)
        {
            // Native and File share "Certified", Odbc alone gets "DriverDependent", and RestApi,
            // ObjectStore and Gateway fall to "Draft". For example, a Gateway target looks up
            // "DeployExport.CertificationLevel.Draft".
            var level = GetProfile(targetSystem).Technology switch
            {
                DestinationWriterTechnology.Native or DestinationWriterTechnology.File => "Certified",
                DestinationWriterTechnology.Odbc => "DriverDependent",
                _ => "Draft"
            };
            return LocalizationManager.Instance["DeployExport.CertificationLevel." + level];
        }

        public static string GetTechnologyHelp(string targetSystem)
        {
            switch (GetProfile(targetSystem).Technology)
            {
                case DestinationWriterTechnology.Native:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dw()];
                case DestinationWriterTechnology.Odbc:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dX()];
                case DestinationWriterTechnology.RestApi:
                    // The REST help key follows the same standard-versus-custom split that
                    // GetProfile uses for the REST descriptor text.
                    return LocalizationManager.Instance[IsStandardTarget(targetSystem) ? Localization.ResourceStrings.dY() : Localization.ResourceStrings.dx()];
                case DestinationWriterTechnology.ObjectStore:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dy()];
                case DestinationWriterTechnology.File:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dZ()];
                default:
                    return LocalizationManager.Instance[Localization.ResourceStrings.dz()];
            }
        }

        public static string GetTechnologyTip(string targetSystem)
        {
            // Tips have one key per technology, with no standard-versus-custom split, unlike
            // GetTechnologyHelp.
            switch (GetProfile(targetSystem).Technology)
            {
                case DestinationWriterTechnology.Native:
                    return LocalizationManager.Instance[Localization.ResourceStrings.EA()];
                case DestinationWriterTechnology.Odbc:
                    return LocalizationManager.Instance[Localization.ResourceStrings.Ea()];
                case DestinationWriterTechnology.RestApi:
                    return LocalizationManager.Instance[Localization.ResourceStrings.EB()];
                case DestinationWriterTechnology.ObjectStore:
                    return LocalizationManager.Instance[Localization.ResourceStrings.Eb()];
                case DestinationWriterTechnology.File:
                    return LocalizationManager.Instance[Localization.ResourceStrings.EC()];
                default:
                    return LocalizationManager.Instance[Localization.ResourceStrings.Ec()];
            }
        }

        /// <summary>
        /// Custom status is decided by canonical name, so an alias of a custom preset is custom
        /// too.
        /// </summary>
        public static bool IsStandardTarget(string targetSystem)
        {
            // Unknown targets, and every preset outside customApiTargets, count as standard. Only
            // the six names in that set return false.
            return !customApiTargets.Contains(GetName(targetSystem));
        }

        public static IReadOnlyList<string> GetFieldLabels(string targetSystem)
        {
            // Custom targets get the single label DC(); standard ones get DC() followed by ED().
            return !IsStandardTarget(targetSystem) ? new[] { Localization.ResourceStrings.DC() } : new[] { Localization.ResourceStrings.DC(), Localization.ResourceStrings.ED() };
        }

        /// <summary>
        /// Narrows the object-type list for database destinations. Other targets get their preset's
        /// full list, or the generic list when the name is unknown.
        /// </summary>
        public static IReadOnlyList<string> GetAllowedObjectTypes(string targetSystem)
        {
            // Uses the canonical name, so an alias of a restricted preset is restricted the same
            // way as the preset itself.
            var name = GetName(targetSystem);

            // Ed() is written through ODBC too, but keeps its second type, so it is checked first.
            if (name.Equals(Localization.ResourceStrings.Ed(), System.StringComparison.OrdinalIgnoreCase))
            {
                return new[] { Localization.ResourceStrings.CP(), Localization.ResourceStrings.cc() };
            }

            // Database targets written natively or through ODBC are limited to CP().
            // nativeDatabaseTargets leaves out five native presets, so those keep their full
            // preset lists.
            if (nativeDatabaseTargets.Contains(name) || odbcDatabaseTargets.Contains(name))
            {
                return new[] { Localization.ResourceStrings.CP() };
            }

            if (name.Equals(Localization.ResourceStrings.EE(), System.StringComparison.OrdinalIgnoreCase))
            {
                return new[] { Localization.ResourceStrings.CP() };
            }

            // Passes the canonical name, which FindPreset normalizes again. The result is the
            // preset's own list, or the generic list for unknown names.
            return GetObjectTypes(name);
        }

        public static string GetBadge(string targetSystem)
        {
            var profile = FindPreset(targetSystem);
            // A non-blank preset badge takes precedence over any derived initials.
            if (profile != null && !string.IsNullOrWhiteSpace(profile.Badge))
                return profile.Badge;

            // Reached for unknown targets and for presets with a blank badge. Null input is
            // treated as empty.
            var trimmed = (targetSystem ?? string.Empty).Trim();
            // Blank input gets the fallback Ee(), the same value the generic row uses as its
            // badge.
            if (string.IsNullOrWhiteSpace(trimmed))
                return Localization.ResourceStrings.Ee();

            // Takes up to two letters or digits from the trimmed input, skipping punctuation and
            // spaces. For example, "my target" gives "my" and then "MY", "x" gives "X", and "3-d
            // view" gives "3d" and then "3D".
            string initials = new string(trimmed.Where(new System.Func<char, bool>(char.IsLetterOrDigit)).Take(2).ToArray());
            // Input with no letter or digit at all, such as "--", also gets Ee().
            return string.IsNullOrWhiteSpace(initials) ? Localization.ResourceStrings.Ee() : initials.ToUpperInvariant();
        }

        public static string GetObjectTypeLabel(string objectType)
        {
            // Arms are tested top to bottom against the normalized key using ordinal ==, so an arm
            // can match only if its resource string is already lowercase letters and digits.
            // Several keys share a label; cw() and cW() both give EQ(). Unmatched types show the
            // first character of the trimmed original text, uppercased, so "widget" gives "W";
            // blank input gives Eu(), the same label as the EM() arm.
            string label = NormalizeKey(objectType) switch
            {
                var key when key == Localization.ResourceStrings.bo() => Localization.ResourceStrings.EV(),
                var key when key == Localization.ResourceStrings.cv() => Localization.ResourceStrings.Er(),
                var key when key == Localization.ResourceStrings.cw() => Localization.ResourceStrings.EQ(),
                var key when key == Localization.ResourceStrings.cW() => Localization.ResourceStrings.EQ(),
                var key when key == Localization.ResourceStrings.cx() => Localization.ResourceStrings.ER(),
                var key when key == Localization.ResourceStrings.cX() => Localization.ResourceStrings.Eq(),
                var key when key == Localization.ResourceStrings.cY() => Localization.ResourceStrings.Ep(),
                var key when key == Localization.ResourceStrings.cV() => Localization.ResourceStrings.EP(),
                var key when key == Localization.ResourceStrings.Eg() => Localization.ResourceStrings.EU(),
                var key when key == Localization.ResourceStrings.Ef() => Localization.ResourceStrings.Es(),
                var key when key == Localization.ResourceStrings.EF() => Localization.ResourceStrings.ES(),
                var key when key == Localization.ResourceStrings.Eh() => Localization.ResourceStrings.Ey(),
                var key when key == Localization.ResourceStrings.Ei() => Localization.ResourceStrings.EZ(),
                var key when key == Localization.ResourceStrings.Ej() => Localization.ResourceStrings.ET(),
                var key when key == Localization.ResourceStrings.Ca() => Localization.ResourceStrings.BE(),
                var key when key == Localization.ResourceStrings.Ek() => Localization.ResourceStrings.eA(),
                var key when key == Localization.ResourceStrings.El() => Localization.ResourceStrings.EU(),
                var key when key == Localization.ResourceStrings.Em() => Localization.ResourceStrings.Ev(),
                var key when key == Localization.ResourceStrings.En() => Localization.ResourceStrings.EX(),
                var key when key == Localization.ResourceStrings.EJ() => Localization.ResourceStrings.aW(),
                var key when key == Localization.ResourceStrings.Eo() => Localization.ResourceStrings.Ez(),
                var key when key == Localization.ResourceStrings.EG() => Localization.ResourceStrings.ea(),
                var key when key == Localization.ResourceStrings.EH() => Localization.ResourceStrings.EW(),
                var key when key == Localization.ResourceStrings.EI() => Localization.ResourceStrings.Ev(),
                var key when key == Localization.ResourceStrings.EK() => Localization.ResourceStrings.EY(),
                var key when key == Localization.ResourceStrings.EL() => Localization.ResourceStrings.Et(),
                var key when key == Localization.ResourceStrings.EM() => Localization.ResourceStrings.Eu(),
                var key when key == Localization.ResourceStrings.EN() => Localization.ResourceStrings.Ew(),
                var key when key == Localization.ResourceStrings.EO() => Localization.ResourceStrings.Ex(),
                _ => string.IsNullOrWhiteSpace(objectType) ? Localization.ResourceStrings.Eu() : objectType.Trim().Substring(0, 1).ToUpperInvariant()
            };
            return label;
        }

        private static string NormalizeKey(string value)
        {
            // Lowercases with the invariant culture and keeps only letters and digits, so "
            // Foo-Bar 2 " becomes "foobar2" and null becomes an empty string. Names that differ
            // only in case, spacing or punctuation collapse to one key.
            return new string((value ?? string.Empty)
                .Where(new System.Func<char, bool>(char.IsLetterOrDigit))
                .Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// One row per preset; in every row the default object type is also the first allowed type.
        /// The last row is the generic preset, whose list covers every type used elsewhere;
        /// GetObjectTypes and GetCategory depend on it. Static readonly fields initialize in
        /// textual order, so this array must stay above allObjectTypes and presetsByKey, which read
        /// it.
        /// </summary>
        private static readonly IReadOnlyList<ConnectorProfile> presets = new[]
        {
            CreatePreset(Localization.ResourceStrings.eB(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.Oracle, Localization.ResourceStrings.eC(), Localization.ResourceStrings.ec(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eD(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.SqlServer, Localization.ResourceStrings.ed(), Localization.ResourceStrings.eE(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.ee(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.AzureSql, Localization.ResourceStrings.ed(), Localization.ResourceStrings.eF(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.ef(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.AzureSqlManagedInstance, Localization.ResourceStrings.ed(), Localization.ResourceStrings.eG(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eg(), Localization.ResourceStrings.eH(), Localization.ResourceStrings.CP(), DataSourceType.AzureSynapse, Localization.ResourceStrings.ed(), Localization.ResourceStrings.eh(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eI(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.PostgreSql, Localization.ResourceStrings.ei(), Localization.ResourceStrings.ak(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eJ(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.MySql, Localization.ResourceStrings.ej(), Localization.ResourceStrings.aL(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eK(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.MariaDb, Localization.ResourceStrings.ej(), Localization.ResourceStrings.ek(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eL(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.Db2, Localization.ResourceStrings.el(), Localization.ResourceStrings.eM(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.em(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.Informix, Localization.ResourceStrings.eN(), Localization.ResourceStrings.en(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eO(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.SybaseAse, Localization.ResourceStrings.eo(), Localization.ResourceStrings.eP(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.ep(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.SqlAnywhere, Localization.ResourceStrings.eQ(), Localization.ResourceStrings.eq(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eR(), Localization.ResourceStrings.eH(), Localization.ResourceStrings.CP(), DataSourceType.Teradata, Localization.ResourceStrings.er(), Localization.ResourceStrings.ao(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eS(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.Firebird, Localization.ResourceStrings.es(), Localization.ResourceStrings.eT(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.et(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.Sqlite, Localization.ResourceStrings.ag(), Localization.ResourceStrings.eU(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eu(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.Progress, Localization.ResourceStrings.eV(), Localization.ResourceStrings.ev(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eW(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.Ingres, Localization.ResourceStrings.ew(), Localization.ResourceStrings.eW(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eX(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.Access, Localization.ResourceStrings.ag(), Localization.ResourceStrings.ex(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.eY(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.Vertica, Localization.ResourceStrings.ey(), Localization.ResourceStrings.eZ(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.ez(), Localization.ResourceStrings.eH(), Localization.ResourceStrings.CP(), DataSourceType.Snowflake, Localization.ResourceStrings.FA(), Localization.ResourceStrings.Fa(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.FB(), Localization.ResourceStrings.eH(), Localization.ResourceStrings.CP(), DataSourceType.BigQuery, Localization.ResourceStrings.Fb(), Localization.ResourceStrings.aQ(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.FC(), Localization.ResourceStrings.eH(), Localization.ResourceStrings.CP(), DataSourceType.Redshift, Localization.ResourceStrings.FA(), Localization.ResourceStrings.aq(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.Fc(), Localization.ResourceStrings.eb(), Localization.ResourceStrings.CP(), DataSourceType.SapHana, Localization.ResourceStrings.FA(), Localization.ResourceStrings.ay(), Localization.ResourceStrings.CP()),
            CreatePreset(Localization.ResourceStrings.FD(), Localization.ResourceStrings.eH(), Localization.ResourceStrings.CP(), DataSourceType.ClickHouse, Localization.ResourceStrings.FA(), Localization.ResourceStrings.Eq(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.Fd(), Localization.ResourceStrings.eH(), Localization.ResourceStrings.CP(), DataSourceType.Exasol, Localization.ResourceStrings.FE(), Localization.ResourceStrings.Fe(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.FF(), Localization.ResourceStrings.eH(), Localization.ResourceStrings.CP(), DataSourceType.Greenplum, Localization.ResourceStrings.Ff(), Localization.ResourceStrings.FG(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.Fg(), Localization.ResourceStrings.FH(), Localization.ResourceStrings.Cr(), DataSourceType.MongoDb, Localization.ResourceStrings.Fh(), Localization.ResourceStrings.FI(), Localization.ResourceStrings.Cr()),
            CreatePreset(Localization.ResourceStrings.Fi(), Localization.ResourceStrings.FH(), Localization.ResourceStrings.Cs(), DataSourceType.CosmosDb, Localization.ResourceStrings.FJ(), Localization.ResourceStrings.Fj(), Localization.ResourceStrings.Cs()),
            CreatePreset(Localization.ResourceStrings.FK(), Localization.ResourceStrings.FH(), Localization.ResourceStrings.CP(), DataSourceType.Cassandra, Localization.ResourceStrings.Fk(), Localization.ResourceStrings.FL(), Localization.ResourceStrings.CP()),
            CreatePreset(Localization.ResourceStrings.Fl(), Localization.ResourceStrings.FH(), Localization.ResourceStrings.CP(), DataSourceType.ScyllaDb, Localization.ResourceStrings.FM(), Localization.ResourceStrings.Fm(), Localization.ResourceStrings.CP()),
            CreatePreset(Localization.ResourceStrings.FN(), Localization.ResourceStrings.FH(), Localization.ResourceStrings.Cr(), DataSourceType.Couchbase, Localization.ResourceStrings.Fn(), Localization.ResourceStrings.au(), Localization.ResourceStrings.Cr()),
            CreatePreset(Localization.ResourceStrings.FO(), Localization.ResourceStrings.FH(), Localization.ResourceStrings.Ct(), DataSourceType.Elasticsearch, Localization.ResourceStrings.Fo(), Localization.ResourceStrings.FP(), Localization.ResourceStrings.Ct()),
            CreatePreset(Localization.ResourceStrings.Fp(), Localization.ResourceStrings.FH(), Localization.ResourceStrings.CU(), DataSourceType.Redis, Localization.ResourceStrings.FQ(), Localization.ResourceStrings.Fq(), Localization.ResourceStrings.CU()),
            CreatePreset(Localization.ResourceStrings.FR(), Localization.ResourceStrings.Fr(), Localization.ResourceStrings.CQ(), DataSourceType.InfluxDb, Localization.ResourceStrings.FS(), Localization.ResourceStrings.aW(), Localization.ResourceStrings.CQ()),
            CreatePreset(Localization.ResourceStrings.Fs(), Localization.ResourceStrings.Fr(), Localization.ResourceStrings.CQ(), DataSourceType.Prometheus, Localization.ResourceStrings.FT(), Localization.ResourceStrings.aw(), Localization.ResourceStrings.CQ()),
            CreatePreset(Localization.ResourceStrings.Ft(), Localization.ResourceStrings.FU(), Localization.ResourceStrings.Cq(), DataSourceType.Neo4j, Localization.ResourceStrings.Fu(), Localization.ResourceStrings.FV(), Localization.ResourceStrings.Cq()),
            CreatePreset(Localization.ResourceStrings.Fv(), Localization.ResourceStrings.FU(), Localization.ResourceStrings.Cr(), DataSourceType.ArangoDb, Localization.ResourceStrings.FW(), Localization.ResourceStrings.ax(), Localization.ResourceStrings.Cr()),
            CreatePreset(Localization.ResourceStrings.Fw(), Localization.ResourceStrings.FX(), Localization.ResourceStrings.CY(), DataSourceType.Kafka, Localization.ResourceStrings.Fx(), Localization.ResourceStrings.FY(), Localization.ResourceStrings.CY()),
            CreatePreset(Localization.ResourceStrings.Fy(), Localization.ResourceStrings.dK(), Localization.ResourceStrings.ca(), DataSourceType.Salesforce, Localization.ResourceStrings.FA(), Localization.ResourceStrings.FZ(), Localization.ResourceStrings.ca()),
            CreatePreset(Localization.ResourceStrings.Fz(), Localization.ResourceStrings.dK(), Localization.ResourceStrings.cB(), DataSourceType.Dynamics365, Localization.ResourceStrings.FA(), Localization.ResourceStrings.fA(), Localization.ResourceStrings.cB()),
            CreatePreset(Localization.ResourceStrings.fa(), Localization.ResourceStrings.dK(), Localization.ResourceStrings.CW(), DataSourceType.SapErp, Localization.ResourceStrings.FA(), Localization.ResourceStrings.ay(), Localization.ResourceStrings.CW(), Localization.ResourceStrings.cb()),
            CreatePreset(Localization.ResourceStrings.fB(), Localization.ResourceStrings.dK(), Localization.ResourceStrings.CP(), DataSourceType.ServiceNow, Localization.ResourceStrings.FA(), Localization.ResourceStrings.BA(), Localization.ResourceStrings.CP()),
            CreatePreset(Localization.ResourceStrings.fb(), Localization.ResourceStrings.dK(), Localization.ResourceStrings.cC(), DataSourceType.SharePoint, Localization.ResourceStrings.FA(), Localization.ResourceStrings.fC(), Localization.ResourceStrings.cC()),
            CreatePreset(Localization.ResourceStrings.fc(), Localization.ResourceStrings.dK(), Localization.ResourceStrings.CT(), DataSourceType.Dataverse, Localization.ResourceStrings.FA(), Localization.ResourceStrings.BB(), Localization.ResourceStrings.CT()),
            CreatePreset(Localization.ResourceStrings.fD(), Localization.ResourceStrings.dK(), Localization.ResourceStrings.CP(), DataSourceType.SapBw, Localization.ResourceStrings.FA(), Localization.ResourceStrings.fd(), Localization.ResourceStrings.CP()),
            CreatePreset(Localization.ResourceStrings.BC(), Localization.ResourceStrings.fE(), Localization.ResourceStrings.Cz(), DataSourceType.AmazonS3, Localization.ResourceStrings.fe(), Localization.ResourceStrings.BC(), Localization.ResourceStrings.Cz(), Localization.ResourceStrings.ca()),
            CreatePreset(Localization.ResourceStrings.fF(), Localization.ResourceStrings.fE(), Localization.ResourceStrings.Cs(), DataSourceType.AzureBlobStorage, Localization.ResourceStrings.FE(), Localization.ResourceStrings.ff(), Localization.ResourceStrings.Cs(), Localization.ResourceStrings.Cv()),
            CreatePreset(Localization.ResourceStrings.fG(), Localization.ResourceStrings.fE(), Localization.ResourceStrings.CS(), DataSourceType.AzureDataLake, Localization.ResourceStrings.FE(), Localization.ResourceStrings.fg(), Localization.ResourceStrings.CS(), Localization.ResourceStrings.cA(), Localization.ResourceStrings.CV()),
            CreatePreset(Localization.ResourceStrings.fH(), Localization.ResourceStrings.fE(), Localization.ResourceStrings.Cz(), DataSourceType.GoogleCloudStorage, Localization.ResourceStrings.FA(), Localization.ResourceStrings.fh(), Localization.ResourceStrings.Cz(), Localization.ResourceStrings.ca()),
            CreatePreset(Localization.ResourceStrings.fI(), Localization.ResourceStrings.fi(), Localization.ResourceStrings.cA(), DataSourceType.FileSystem, Localization.ResourceStrings.ag(), Localization.ResourceStrings.BE(), Localization.ResourceStrings.cA(), Localization.ResourceStrings.CV()),
            CreatePreset(Localization.ResourceStrings.fJ(), Localization.ResourceStrings.fi(), Localization.ResourceStrings.cA(), DataSourceType.Ftp, Localization.ResourceStrings.fj(), Localization.ResourceStrings.fK(), Localization.ResourceStrings.cA(), Localization.ResourceStrings.CV()),
            CreatePreset(Localization.ResourceStrings.fk(), Localization.ResourceStrings.fi(), Localization.ResourceStrings.cA(), DataSourceType.Sftp, Localization.ResourceStrings.fL(), Localization.ResourceStrings.fl(), Localization.ResourceStrings.cA(), Localization.ResourceStrings.CV()),
            CreatePreset(Localization.ResourceStrings.fM(), Localization.ResourceStrings.fi(), Localization.ResourceStrings.CP(), DataSourceType.Excel, Localization.ResourceStrings.ag(), Localization.ResourceStrings.fm(), Localization.ResourceStrings.CP()),
            CreatePreset(Localization.ResourceStrings.fN(), Localization.ResourceStrings.fi(), Localization.ResourceStrings.CP(), DataSourceType.Excel, Localization.ResourceStrings.ag(), Localization.ResourceStrings.fn(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.CR()),
            CreatePreset(Localization.ResourceStrings.fO(), Localization.ResourceStrings.fi(), Localization.ResourceStrings.Cp(), DataSourceType.Excel, Localization.ResourceStrings.ag(), Localization.ResourceStrings.fo(), Localization.ResourceStrings.Cp()),
            CreatePreset(Localization.ResourceStrings.Ed(), Localization.ResourceStrings.fP(), Localization.ResourceStrings.CP(), DataSourceType.RestApi, Localization.ResourceStrings.ag(), Localization.ResourceStrings.fp(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.cc(), Localization.ResourceStrings.Cy()),
            CreatePreset(Localization.ResourceStrings.EE(), Localization.ResourceStrings.fP(), Localization.ResourceStrings.CP(), DataSourceType.OData, Localization.ResourceStrings.ag(), Localization.ResourceStrings.fQ(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu()),
            CreatePreset(Localization.ResourceStrings.Bg(), Localization.ResourceStrings.fP(), Localization.ResourceStrings.Cw(), DataSourceType.GraphQl, Localization.ResourceStrings.ag(), Localization.ResourceStrings.fq(), Localization.ResourceStrings.Cw(), Localization.ResourceStrings.CX(), Localization.ResourceStrings.Cx()),
            CreatePreset(Localization.ResourceStrings.BH(), Localization.ResourceStrings.fP(), Localization.ResourceStrings.Ct(), DataSourceType.Soap, Localization.ResourceStrings.ag(), Localization.ResourceStrings.fR(), Localization.ResourceStrings.Ct(), Localization.ResourceStrings.cD()),
            CreatePreset(Localization.ResourceStrings.Bh(), Localization.ResourceStrings.fP(), Localization.ResourceStrings.CZ(), DataSourceType.Grpc, Localization.ResourceStrings.ag(), Localization.ResourceStrings.fr(), Localization.ResourceStrings.CZ()),
            CreatePreset(Localization.ResourceStrings.Dz(), Localization.ResourceStrings.Dz(), Localization.ResourceStrings.CP(), DataSourceType.Generic, Localization.ResourceStrings.ag(), Localization.ResourceStrings.Ee(), Localization.ResourceStrings.CP(), Localization.ResourceStrings.Cu(), Localization.ResourceStrings.Cr(), Localization.ResourceStrings.Cs(), Localization.ResourceStrings.Ct(), Localization.ResourceStrings.CU(), Localization.ResourceStrings.Cp(), Localization.ResourceStrings.CQ(), Localization.ResourceStrings.Cq(), Localization.ResourceStrings.CY(), Localization.ResourceStrings.Cz(), Localization.ResourceStrings.CS(), Localization.ResourceStrings.cA(), Localization.ResourceStrings.CV(), Localization.ResourceStrings.ca(), Localization.ResourceStrings.Cv(), Localization.ResourceStrings.cB(), Localization.ResourceStrings.CW(), Localization.ResourceStrings.cb(), Localization.ResourceStrings.cC(), Localization.ResourceStrings.CT(), Localization.ResourceStrings.cc(), Localization.ResourceStrings.Cy(), Localization.ResourceStrings.Cw(), Localization.ResourceStrings.CX(), Localization.ResourceStrings.Cx(), Localization.ResourceStrings.cD(), Localization.ResourceStrings.CZ(), Localization.ResourceStrings.CR()),
        };

        /// <summary>
        /// Distinct keeps the first spelling it meets and preserves table order, comparing
        /// case-insensitively.
        /// </summary>
        private static readonly IReadOnlyList<string> allObjectTypes = presets.SelectMany((Func<ConnectorProfile, IEnumerable<string>>)((profile) => profile.ObjectTypes))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        /// <summary>
        /// ToDictionary throws on a repeated key. Two preset names that normalize to the same key
        /// would therefore fail type initialization, and every member of the class would then throw
        /// TypeInitializationException.
        /// </summary>
        private static readonly IDictionary<string, ConnectorProfile> presetsByKey = presets.ToDictionary((Func<ConnectorProfile, string>)((profile) => NormalizeKey(profile.Name)), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps normalized alternative names to normalized preset names; three keys lead to Fi()
        /// and three to Ed(). Each value must equal a presetsByKey key, or FindPreset returns null
        /// for that alias. A repeated alias key throws during initialization. BB(), the badge of
        /// the row named fc(), is itself an alias of that row.
        /// </summary>
        private static readonly IDictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { NormalizeKey(Localization.ResourceStrings.Bd()), NormalizeKey(Localization.ResourceStrings.fH()) },
            { NormalizeKey(Localization.ResourceStrings.BD()), NormalizeKey(Localization.ResourceStrings.fG()) },
            { NormalizeKey(Localization.ResourceStrings.fS()), NormalizeKey(Localization.ResourceStrings.fO()) },
            { NormalizeKey(Localization.ResourceStrings.fs()), NormalizeKey(Localization.ResourceStrings.fc()) },
            { NormalizeKey(Localization.ResourceStrings.BB()), NormalizeKey(Localization.ResourceStrings.fc()) },
            { NormalizeKey(Localization.ResourceStrings.fT()), NormalizeKey(Localization.ResourceStrings.FK()) },
            { NormalizeKey(Localization.ResourceStrings.ft()), NormalizeKey(Localization.ResourceStrings.Fi()) },
            { NormalizeKey(Localization.ResourceStrings.fU()), NormalizeKey(Localization.ResourceStrings.Fi()) },
            { NormalizeKey(Localization.ResourceStrings.fu()), NormalizeKey(Localization.ResourceStrings.Fi()) },
            { NormalizeKey(Localization.ResourceStrings.fV()), NormalizeKey(Localization.ResourceStrings.Fz()) },
            { NormalizeKey(Localization.ResourceStrings.am()), NormalizeKey(Localization.ResourceStrings.eL()) },
            { NormalizeKey(Localization.ResourceStrings.fv()), NormalizeKey(Localization.ResourceStrings.Ed()) },
            { NormalizeKey(Localization.ResourceStrings.Bf()), NormalizeKey(Localization.ResourceStrings.Ed()) },
            { NormalizeKey(Localization.ResourceStrings.fW()), NormalizeKey(Localization.ResourceStrings.Ed()) },
            { NormalizeKey(Localization.ResourceStrings.fw()), NormalizeKey(Localization.ResourceStrings.EE()) }
        };

        /// <summary>
        /// Lists the canonical names of presets served by the native writer; GetProfile consults
        /// this set before the others. Its first nine entries repeat nativeDatabaseTargets. The
        /// remaining five are native too, but GetAllowedObjectTypes does not restrict them.
        /// </summary>
        private static readonly HashSet<string> nativeTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization.ResourceStrings.eD(),
            Localization.ResourceStrings.ee(),
            Localization.ResourceStrings.ef(),
            Localization.ResourceStrings.eg(),
            Localization.ResourceStrings.eI(),
            Localization.ResourceStrings.eJ(),
            Localization.ResourceStrings.eK(),
            Localization.ResourceStrings.eB(),
            Localization.ResourceStrings.et(),
            Localization.ResourceStrings.Fg(),
            Localization.ResourceStrings.FK(),
            Localization.ResourceStrings.Fl(),
            Localization.ResourceStrings.Fp(),
            Localization.ResourceStrings.Ft()
        };

        /// <summary>
        /// A subset of nativeTargets, read only by GetAllowedObjectTypes to limit native database
        /// destinations to CP().
        /// </summary>
        private static readonly HashSet<string> nativeDatabaseTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization.ResourceStrings.eD(),
            Localization.ResourceStrings.ee(),
            Localization.ResourceStrings.ef(),
            Localization.ResourceStrings.eg(),
            Localization.ResourceStrings.eI(),
            Localization.ResourceStrings.eJ(),
            Localization.ResourceStrings.eK(),
            Localization.ResourceStrings.eB(),
            Localization.ResourceStrings.et()
        };

        /// <summary>
        /// Lists database presets written through ODBC, including fM() and fN(), two of the rows
        /// whose data source type is Excel. The third Excel row, fO(), is in fileTargets instead.
        /// </summary>
        private static readonly HashSet<string> odbcDatabaseTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization.ResourceStrings.eL(),
            Localization.ResourceStrings.em(),
            Localization.ResourceStrings.eO(),
            Localization.ResourceStrings.ep(),
            Localization.ResourceStrings.eR(),
            Localization.ResourceStrings.eS(),
            Localization.ResourceStrings.eu(),
            Localization.ResourceStrings.eW(),
            Localization.ResourceStrings.eX(),
            Localization.ResourceStrings.eY(),
            Localization.ResourceStrings.ez(),
            Localization.ResourceStrings.FB(),
            Localization.ResourceStrings.FC(),
            Localization.ResourceStrings.Fc(),
            Localization.ResourceStrings.FD(),
            Localization.ResourceStrings.Fd(),
            Localization.ResourceStrings.FF(),
            Localization.ResourceStrings.fD(),
            Localization.ResourceStrings.fN(),
            Localization.ResourceStrings.fM(),
            Localization.ResourceStrings.Ed(),
            Localization.ResourceStrings.EE()
        };

        /// <summary>
        /// Built from odbcDatabaseTargets, so it must stay below that field for the source set to
        /// exist when this initializer runs. GetProfile reads this set, while GetAllowedObjectTypes
        /// reads the original.
        /// </summary>
        private static readonly HashSet<string> odbcTargets = new HashSet<string>(odbcDatabaseTargets, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lists presets written through REST. customApiTargets is a subset of this set and splits
        /// the REST texts into standard and custom.
        /// </summary>
        private static readonly HashSet<string> restApiTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization.ResourceStrings.Fi(),
            Localization.ResourceStrings.FN(),
            Localization.ResourceStrings.FO(),
            Localization.ResourceStrings.FR(),
            Localization.ResourceStrings.Fs(),
            Localization.ResourceStrings.Fv(),
            Localization.ResourceStrings.Fw(),
            Localization.ResourceStrings.Fy(),
            Localization.ResourceStrings.Fz(),
            Localization.ResourceStrings.fa(),
            Localization.ResourceStrings.fB(),
            Localization.ResourceStrings.fb(),
            Localization.ResourceStrings.fc()
        };

        /// <summary>
        /// Only these names make IsStandardTarget false. Each is also in restApiTargets, so the
        /// custom split shows up only in REST branches.
        /// </summary>
        private static readonly HashSet<string> customApiTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization.ResourceStrings.Fy(),
            Localization.ResourceStrings.Fz(),
            Localization.ResourceStrings.fa(),
            Localization.ResourceStrings.fB(),
            Localization.ResourceStrings.fb(),
            Localization.ResourceStrings.fc()
        };

        /// <summary>
        /// Lists the four object-store presets, tested after REST and before files in GetProfile.
        /// </summary>
        private static readonly HashSet<string> objectStoreTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization.ResourceStrings.BC(),
            Localization.ResourceStrings.fF(),
            Localization.ResourceStrings.fG(),
            Localization.ResourceStrings.fH()
        };

        /// <summary>
        /// Lists the file-written presets, the last set tested before the Gateway fallback. File is
        /// one of the three technologies IsExecutableDeploymentTarget accepts.
        /// </summary>
        private static readonly HashSet<string> fileTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization.ResourceStrings.fI(),
            Localization.ResourceStrings.fJ(),
            Localization.ResourceStrings.fk(),
            Localization.ResourceStrings.fO()
        };
    }
}
