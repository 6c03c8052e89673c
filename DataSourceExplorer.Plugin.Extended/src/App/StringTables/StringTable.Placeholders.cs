/*
 * Serves the table's strings through named static accessors, each returning its own name joined to
 * a number by "#", and fills Cache in the static constructor with strings built the same way for
 * slots 0 to 1245. Placeholder is the single builder: accessors pass only their number and let the
 * compiler supply their member name, while the constructor passes the name itself. Accessors named
 * Text plus a number below 1149 return exactly the string held in the Cache slot of that number.
 * Accessors numbered from 1246 upward lie past the end of Cache, so their strings match no slot.
 */
using System.Runtime.CompilerServices;

namespace App.StringTables;

/// <summary>
/// The code calls these accessors, but this repository holds neither their entries nor any data for the
/// table (EncodedData and Cache are never assigned). In their place each accessor, and each Cache
/// slot, gives a placeholder made from the accessor's name and its number in the class, so every
/// value stays distinct even ignoring case. No hidden text is reproduced.
/// </summary>
internal partial class StringTable
{
    /// <summary>
    /// Fills all 1246 slots (0 to 1245, the last used by ResourceString1245), so the defined
    /// accessors return their slot's placeholder and never decode.
    /// </summary>
    static StringTable()
    {
        // Slots below 1149 get a zero-padded three-digit Text name and the rest a ResourceString
        // name, so Cache[7] is "Text007#7", Cache[491] is "Text491#491" and Cache[1149] is
        // "ResourceString1149#1149". The array is built once, before the first use of any static
        // member of the class.
        Cache = Enumerable.Range(0, 1246).Select(i => Placeholder(i, i < 1149 ? $"Text{i:000}" : $"ResourceString{i}")).ToArray();
    }

    /// <summary>
    /// CallerMemberName makes the compiler pass the calling accessor's name when name is omitted,
    /// so GA() yields "GA#1258". The constructor's lambda passes the name explicitly, because
    /// otherwise the name would be filled from the constructor itself.
    /// </summary>
    private static string Placeholder(int number, [CallerMemberName] string name = "") => name + "#" + number;

    /// <summary>
    /// Numbers from 1246 upward continue past the last Cache slot, one per accessor in the order
    /// written here, so none of these strings equals a Cache entry.
    /// </summary>
    public static string AzureBlobKindBlobContainer() => Placeholder(1246);

    public static string AzureBlobQueryFailurePrefix() => Placeholder(1247);

    public static string AzureBlobUnknownQuery() => Placeholder(1248);

    public static string BlobContainersTableName() => Placeholder(1249);

    public static string ColumnAccessTier() => Placeholder(1250);

    public static string ColumnETag() => Placeholder(1251);

    public static string DefaultColumnsPath() => Placeholder(1252);

    public static string DefaultQueryBodyName() => Placeholder(1253);

    public static string DefaultQueryPath() => Placeholder(1254);

    public static string DefaultTablesPath() => Placeholder(1255);

    public static string EmptyResultText() => Placeholder(1256);

    public static string EmptySqlBlob() => Placeholder(1257);

    /// <summary>
    /// Short names are used as they stand; the trailing number keeps them apart, so no two
    /// accessors return the same string.
    /// </summary>
    public static string GA() => Placeholder(1258);

    public static string GG() => Placeholder(1259);

    public static string GH() => Placeholder(1260);

    public static string GK() => Placeholder(1261);

    public static string GL() => Placeholder(1262);

    public static string GN() => Placeholder(1263);

    public static string GO() => Placeholder(1264);

    public static string GR() => Placeholder(1265);

    public static string GS() => Placeholder(1266);

    public static string GT() => Placeholder(1267);

    public static string GU() => Placeholder(1268);

    public static string GV() => Placeholder(1269);

    public static string GW() => Placeholder(1270);

    public static string GX() => Placeholder(1271);

    /// <summary>
    /// Gg matches GG by name when case is ignored, yet "Gg#1272" and "GG#1259" still differ because
    /// their numbers differ. The same holds for the other pairs that differ only in case, such as
    /// GK and Gk or GW and Gw.
    /// </summary>
    public static string Gg() => Placeholder(1272);

    public static string Gk() => Placeholder(1273);

    public static string Gn() => Placeholder(1274);

    public static string Gr() => Placeholder(1275);

    public static string GroupTop() => Placeholder(1276);

    public static string Gs() => Placeholder(1277);

    public static string Gt() => Placeholder(1278);

    public static string Gu() => Placeholder(1279);

    public static string Gv() => Placeholder(1280);

    public static string Gw() => Placeholder(1281);

    public static string HintAzureBlobSql() => Placeholder(1282);

    public static string HintExpectedSqlBlob() => Placeholder(1283);

    public static string LL() => Placeholder(1284);

    public static string LM() => Placeholder(1285);

    public static string LN() => Placeholder(1286);

    public static string LR() => Placeholder(1287);

    public static string Lk() => Placeholder(1288);

    public static string Ll() => Placeholder(1289);

    public static string NameKey() => Placeholder(1290);

    public static string NegativeNullableMarker() => Placeholder(1291);

    public static string NegativeNullableMarkerText() => Placeholder(1292);

    public static string QueryResultTableName() => Placeholder(1293);

    public static string RegexAzureBlobListBlobs() => Placeholder(1294);

    public static string RegexAzureBlobListContainers() => Placeholder(1295);

    public static string ScopeField() => Placeholder(1296);

    /// <summary>
    /// Text accessors reuse their own number, which lies below 1149, so Text491() returns
    /// "Text491#491", the same string as Cache[491]. Renaming such an accessor would break that
    /// match, because the name part comes from the member.
    /// </summary>
    public static string Text491() => Placeholder(491);

    public static string Text499() => Placeholder(499);

    public static string Text547() => Placeholder(547);

    public static string Text624() => Placeholder(624);

    public static string Text631() => Placeholder(631);

    public static string Text649() => Placeholder(649);

    public static string Text694() => Placeholder(694);

    public static string Text696() => Placeholder(696);

    public static string Text697() => Placeholder(697);

    public static string Text698() => Placeholder(698);

    public static string Text699() => Placeholder(699);

    public static string Text700() => Placeholder(700);

    public static string Text701() => Placeholder(701);

    public static string Text702() => Placeholder(702);

    public static string Text704() => Placeholder(704);

    public static string Text705() => Placeholder(705);

    public static string Text706() => Placeholder(706);

    public static string Text707() => Placeholder(707);

    public static string Text708() => Placeholder(708);

    public static string Text709() => Placeholder(709);

    public static string Text713() => Placeholder(713);

    public static string Text715() => Placeholder(715);

    public static string Text728() => Placeholder(728);

    public static string Text729() => Placeholder(729);

    public static string Text754() => Placeholder(754);

    public static string Text755() => Placeholder(755);

    public static string Text756() => Placeholder(756);

    public static string Text757() => Placeholder(757);

    public static string Text758() => Placeholder(758);

    public static string Text759() => Placeholder(759);

    public static string Text760() => Placeholder(760);

    public static string Text761() => Placeholder(761);

    public static string Text762() => Placeholder(762);

    public static string Text763() => Placeholder(763);

    public static string Text764() => Placeholder(764);

    public static string Text765() => Placeholder(765);

    public static string Text766() => Placeholder(766);

    public static string Text767() => Placeholder(767);

    public static string Text768() => Placeholder(768);

    public static string Text769() => Placeholder(769);

    public static string Text770() => Placeholder(770);

    public static string Text771() => Placeholder(771);

    public static string Text772() => Placeholder(772);

    public static string Text773() => Placeholder(773);

    public static string Text774() => Placeholder(774);

    public static string Text775() => Placeholder(775);

    public static string Text776() => Placeholder(776);

    public static string Text777() => Placeholder(777);

    public static string Text778() => Placeholder(778);

    public static string Text779() => Placeholder(779);

    public static string Text780() => Placeholder(780);

    public static string Text781() => Placeholder(781);

    public static string Text782() => Placeholder(782);

    public static string Text783() => Placeholder(783);

    public static string Text784() => Placeholder(784);

    public static string Text785() => Placeholder(785);

    public static string Text786() => Placeholder(786);

    public static string Text787() => Placeholder(787);

    public static string Text788() => Placeholder(788);

    public static string Text807() => Placeholder(807);

    public static string Text808() => Placeholder(808);

    public static string Text809() => Placeholder(809);

    public static string Text810() => Placeholder(810);

    public static string Text811() => Placeholder(811);

    public static string Text812() => Placeholder(812);

    public static string Text813() => Placeholder(813);

    public static string Text814() => Placeholder(814);

    public static string Text815() => Placeholder(815);

    public static string Text816() => Placeholder(816);

    /// <summary>
    /// Numbering resumes at 1297 after ScopeField's 1296, so the accessors from 1246 upward stay
    /// consecutive across the Text block between them.
    /// </summary>
    public static string TokenGrantType() => Placeholder(1297);

    public static string TokenPropertyName() => Placeholder(1298);

    public static string UnknownTableKind() => Placeholder(1299);

    public static string WrapperPropertyName() => Placeholder(1300);

    /// <summary>
    /// Names starting in lower case still return their own name, so fG() gives "fG#1301". lX and
    /// lx, like LL and Ll, are kept apart only by their numbers: 1304 against 1307, and 1284
    /// against 1289.
    /// </summary>
    public static string fG() => Placeholder(1301);

    public static string fV() => Placeholder(1302);

    public static string fe() => Placeholder(1303);

    public static string lX() => Placeholder(1304);

    public static string lY() => Placeholder(1305);

    public static string lw() => Placeholder(1306);

    public static string lx() => Placeholder(1307);

    public static string ly() => Placeholder(1308);
}
