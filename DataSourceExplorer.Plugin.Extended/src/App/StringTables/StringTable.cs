/*
 * Serves 387 fixed text values stored together as one UTF-8 byte buffer, decoding each one only
 * when it is first asked for. Each numbered accessor owns one slot in the string cache and one
 * byte slice, given as an offset and a byte length. It returns the cached string when its slot is
 * non-null; otherwise it calls DecodeAndCache, which decodes the slice, stores the result in that
 * slot and returns it. The slices follow one another through the buffer, from byte 0 to byte 4565.
 * Nothing here creates either array, so both must be assigned before the first accessor runs.
 */
using System.Text;

namespace App.StringTables;

[global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
internal partial class StringTable
{
    /// <summary>
    /// Byte buffer that every accessor slices. The slices run back to back: each offset equals the
    /// previous offset plus the previous length, and the last slice (4559 + 7) ends at byte 4566.
    /// The buffer therefore needs at least 4566 bytes. A shorter buffer makes GetString throw
    /// ArgumentOutOfRangeException for any slice that runs past its end. A null buffer makes any
    /// cache miss throw, although strings already cached are still returned.
    /// </summary>
    internal static byte[] EncodedData;

    /// <summary>
    /// One slot per accessor, indexed 0 to 386, so the array needs at least 387 elements. Otherwise
    /// the highest accessors throw IndexOutOfRangeException before any decoding happens. A null
    /// slot means "not decoded yet", and any non-null value is returned as is. Filling a slot in
    /// advance therefore overrides what the byte buffer holds for that index. Clearing a slot back
    /// to null forces a fresh decode on the next call.
    /// </summary>
    internal static string[] Cache;

    /// <summary>
    /// Slow path shared by every accessor, reached only when the accessor's cache slot is null. It
    /// does no bounds or null checks of its own. Range errors surface from GetString or from the
    /// array store, and nothing is cached when either throws. Nothing locks around the check and
    /// the store, so two threads missing the same slot at the same time can both decode it. The
    /// later store then replaces the earlier one with a string decoded from the same bytes.
    /// </summary>
    private static string DecodeAndCache(int index, int offset, int length)
    {
        // Length counts bytes, not characters. A slice that holds multi-byte UTF-8 sequences
        // decodes to fewer characters than its length, so a 29-byte slice can yield a string
        // shorter than 29. Encoding.UTF8 substitutes U+FFFD for invalid byte sequences rather than
        // throwing, so a slice cut through the middle of a character still returns a string. A
        // length of 0 yields an empty string, which is non-null and so stays cached like any other
        // result.
        string text = Encoding.UTF8.GetString(StringTable.EncodedData, offset, length);
        // An assignment expression evaluates to the value assigned, so this one statement fills
        // the slot and hands the same string back to the accessor. Later calls then find a
        // non-null slot and never reach this method again for that index.
        return StringTable.Cache[index] = text;
    }

    /// <summary>
    /// First slice: bytes 0 to 28, 29 bytes. Like every accessor, it passes its own number as the
    /// index, so the string it decodes lands in the slot its own `??` reads. If the index and the
    /// number differed, this accessor would decode on every call and overwrite another accessor's
    /// slot.
    /// </summary>
    public static string Text000() => StringTable.Cache[0] ?? StringTable.DecodeAndCache(0, 0, 29);

    /// <summary>
    /// Starts at 29, the end of the previous slice (0 + 29), and covers 21 bytes, ending just
    /// before 50.
    /// </summary>
    public static string Text001() => StringTable.Cache[1] ?? StringTable.DecodeAndCache(1, 29, 21);

    /// <summary>
    /// 3 bytes at 50 to 52. The next slice starts at 53, so no byte is shared with a neighbour.
    /// </summary>
    public static string Text002() => StringTable.Cache[2] ?? StringTable.DecodeAndCache(2, 50, 3);

    /// <summary>
    /// 34 bytes from 53. 53 + 34 = 87, which is where the next slice begins.
    /// </summary>
    public static string Text003() => StringTable.Cache[3] ?? StringTable.DecodeAndCache(3, 53, 34);

    /// <summary>
    /// 60-byte slice from 87 to 146. On a cache hit none of these bytes are read again.
    /// </summary>
    public static string Text004() => StringTable.Cache[4] ?? StringTable.DecodeAndCache(4, 87, 60);

    /// <summary>
    /// 147 = 87 + 60, the byte right after the previous slice. It covers 7 bytes, up to 153.
    /// </summary>
    public static string Text005() => StringTable.Cache[5] ?? StringTable.DecodeAndCache(5, 147, 7);

    public static string Text006() => StringTable.Cache[6] ?? StringTable.DecodeAndCache(6, 154, 8);

    public static string Text007() => StringTable.Cache[7] ?? StringTable.DecodeAndCache(7, 162, 8);

    public static string Text008() => StringTable.Cache[8] ?? StringTable.DecodeAndCache(8, 170, 7);

    public static string Text009() => StringTable.Cache[9] ?? StringTable.DecodeAndCache(9, 177, 8);

    /// <summary>
    /// 12 bytes from 185. 185 + 12 = 197 is the following offset.
    /// </summary>
    public static string Text010() => StringTable.Cache[10] ?? StringTable.DecodeAndCache(10, 185, 12);

    public static string Text011() => StringTable.Cache[11] ?? StringTable.DecodeAndCache(11, 197, 3);

    public static string Text012() => StringTable.Cache[12] ?? StringTable.DecodeAndCache(12, 200, 2);

    /// <summary>
    /// Single-byte slice at 202. One byte decodes to one character when it is below 0x80, and to
    /// U+FFFD when it is not.
    /// </summary>
    public static string Text013() => StringTable.Cache[13] ?? StringTable.DecodeAndCache(13, 202, 1);

    public static string Text014() => StringTable.Cache[14] ?? StringTable.DecodeAndCache(14, 203, 2);

    public static string Text015() => StringTable.Cache[15] ?? StringTable.DecodeAndCache(15, 205, 1);

    public static string Text016() => StringTable.Cache[16] ?? StringTable.DecodeAndCache(16, 206, 4);

    public static string Text017() => StringTable.Cache[17] ?? StringTable.DecodeAndCache(17, 210, 6);

    public static string Text018() => StringTable.Cache[18] ?? StringTable.DecodeAndCache(18, 216, 3);

    /// <summary>
    /// 24 bytes from 219. 219 + 24 = 243 starts the next slice.
    /// </summary>
    public static string Text019() => StringTable.Cache[19] ?? StringTable.DecodeAndCache(19, 219, 24);

    /// <summary>
    /// 25 bytes at 243 to 267, ending where slot 21 starts at 268.
    /// </summary>
    public static string Text020() => StringTable.Cache[20] ?? StringTable.DecodeAndCache(20, 243, 25);

    public static string Text021() => StringTable.Cache[21] ?? StringTable.DecodeAndCache(21, 268, 5);

    public static string Text022() => StringTable.Cache[22] ?? StringTable.DecodeAndCache(22, 273, 7);

    public static string Text023() => StringTable.Cache[23] ?? StringTable.DecodeAndCache(23, 280, 8);

    public static string Text024() => StringTable.Cache[24] ?? StringTable.DecodeAndCache(24, 288, 4);

    public static string Text025() => StringTable.Cache[25] ?? StringTable.DecodeAndCache(25, 292, 6);

    public static string Text026() => StringTable.Cache[26] ?? StringTable.DecodeAndCache(26, 298, 9);

    public static string Text027() => StringTable.Cache[27] ?? StringTable.DecodeAndCache(27, 307, 4);

    public static string Text028() => StringTable.Cache[28] ?? StringTable.DecodeAndCache(28, 311, 6);

    public static string Text029() => StringTable.Cache[29] ?? StringTable.DecodeAndCache(29, 317, 4);

    public static string Text030() => StringTable.Cache[30] ?? StringTable.DecodeAndCache(30, 321, 3);

    public static string Text031() => StringTable.Cache[31] ?? StringTable.DecodeAndCache(31, 324, 1);

    public static string Text032() => StringTable.Cache[32] ?? StringTable.DecodeAndCache(32, 325, 7);

    /// <summary>
    /// Zero-length slice at 332. GetString returns an empty string here, and because that string is
    /// non-null, later calls return it from the cache without decoding again.
    /// </summary>
    public static string Text033() => StringTable.Cache[33] ?? StringTable.DecodeAndCache(33, 332, 0);

    /// <summary>
    /// Also starts at 332, because the previous slice used no bytes. Two accessors share a starting
    /// offset only in this case.
    /// </summary>
    public static string Text034() => StringTable.Cache[34] ?? StringTable.DecodeAndCache(34, 332, 1);

    /// <summary>
    /// 5 bytes from 333, right after the 1-byte slice at 332.
    /// </summary>
    public static string Text035() => StringTable.Cache[35] ?? StringTable.DecodeAndCache(35, 333, 5);

    public static string Text036() => StringTable.Cache[36] ?? StringTable.DecodeAndCache(36, 338, 11);

    public static string Text037() => StringTable.Cache[37] ?? StringTable.DecodeAndCache(37, 349, 6);

    public static string Text038() => StringTable.Cache[38] ?? StringTable.DecodeAndCache(38, 355, 8);

    public static string Text039() => StringTable.Cache[39] ?? StringTable.DecodeAndCache(39, 363, 4);

    public static string Text040() => StringTable.Cache[40] ?? StringTable.DecodeAndCache(40, 367, 6);

    public static string Text041() => StringTable.Cache[41] ?? StringTable.DecodeAndCache(41, 373, 7);

    public static string Text042() => StringTable.Cache[42] ?? StringTable.DecodeAndCache(42, 380, 8);

    public static string Text043() => StringTable.Cache[43] ?? StringTable.DecodeAndCache(43, 388, 5);

    /// <summary>
    /// 61 bytes from 393. 393 + 61 = 454, where the next slice starts.
    /// </summary>
    public static string Text044() => StringTable.Cache[44] ?? StringTable.DecodeAndCache(44, 393, 61);

    /// <summary>
    /// The longest slice in the table: 79 bytes from 454 to 532. That is still a single GetString
    /// call and a single cache store.
    /// </summary>
    public static string Text045() => StringTable.Cache[45] ?? StringTable.DecodeAndCache(45, 454, 79);

    /// <summary>
    /// 26 bytes from 533 (454 + 79). The slice ends at 558.
    /// </summary>
    public static string Text046() => StringTable.Cache[46] ?? StringTable.DecodeAndCache(46, 533, 26);

    public static string Text047() => StringTable.Cache[47] ?? StringTable.DecodeAndCache(47, 559, 5);

    public static string Text048() => StringTable.Cache[48] ?? StringTable.DecodeAndCache(48, 564, 5);

    public static string Text049() => StringTable.Cache[49] ?? StringTable.DecodeAndCache(49, 569, 8);

    public static string Text050() => StringTable.Cache[50] ?? StringTable.DecodeAndCache(50, 577, 2);

    public static string Text051() => StringTable.Cache[51] ?? StringTable.DecodeAndCache(51, 579, 4);

    public static string Text052() => StringTable.Cache[52] ?? StringTable.DecodeAndCache(52, 583, 5);

    public static string Text053() => StringTable.Cache[53] ?? StringTable.DecodeAndCache(53, 588, 8);

    public static string Text054() => StringTable.Cache[54] ?? StringTable.DecodeAndCache(54, 596, 3);

    public static string Text055() => StringTable.Cache[55] ?? StringTable.DecodeAndCache(55, 599, 6);

    public static string Text056() => StringTable.Cache[56] ?? StringTable.DecodeAndCache(56, 605, 4);

    public static string Text057() => StringTable.Cache[57] ?? StringTable.DecodeAndCache(57, 609, 10);

    public static string Text058() => StringTable.Cache[58] ?? StringTable.DecodeAndCache(58, 619, 3);

    public static string Text059() => StringTable.Cache[59] ?? StringTable.DecodeAndCache(59, 622, 5);

    public static string Text060() => StringTable.Cache[60] ?? StringTable.DecodeAndCache(60, 627, 11);

    /// <summary>
    /// 28 bytes from 638. 638 + 28 = 666 begins the next slice.
    /// </summary>
    public static string Text061() => StringTable.Cache[61] ?? StringTable.DecodeAndCache(61, 638, 28);

    /// <summary>
    /// 33 bytes from 666. 666 + 33 = 699.
    /// </summary>
    public static string Text062() => StringTable.Cache[62] ?? StringTable.DecodeAndCache(62, 666, 33);

    public static string Text063() => StringTable.Cache[63] ?? StringTable.DecodeAndCache(63, 699, 14);

    public static string Text064() => StringTable.Cache[64] ?? StringTable.DecodeAndCache(64, 713, 10);

    public static string Text065() => StringTable.Cache[65] ?? StringTable.DecodeAndCache(65, 723, 13);

    public static string Text066() => StringTable.Cache[66] ?? StringTable.DecodeAndCache(66, 736, 5);

    public static string Text067() => StringTable.Cache[67] ?? StringTable.DecodeAndCache(67, 741, 5);

    public static string Text068() => StringTable.Cache[68] ?? StringTable.DecodeAndCache(68, 746, 12);

    public static string Text069() => StringTable.Cache[69] ?? StringTable.DecodeAndCache(69, 758, 14);

    public static string Text070() => StringTable.Cache[70] ?? StringTable.DecodeAndCache(70, 772, 3);

    public static string Text071() => StringTable.Cache[71] ?? StringTable.DecodeAndCache(71, 775, 4);

    public static string Text072() => StringTable.Cache[72] ?? StringTable.DecodeAndCache(72, 779, 3);

    public static string Text073() => StringTable.Cache[73] ?? StringTable.DecodeAndCache(73, 782, 4);

    public static string Text074() => StringTable.Cache[74] ?? StringTable.DecodeAndCache(74, 786, 10);

    public static string Text075() => StringTable.Cache[75] ?? StringTable.DecodeAndCache(75, 796, 15);

    public static string Text076() => StringTable.Cache[76] ?? StringTable.DecodeAndCache(76, 811, 15);

    /// <summary>
    /// 1 byte at 826. The next slice starts at 827.
    /// </summary>
    public static string Text077() => StringTable.Cache[77] ?? StringTable.DecodeAndCache(77, 826, 1);

    /// <summary>
    /// 17 bytes from 827 to 843.
    /// </summary>
    public static string Text078() => StringTable.Cache[78] ?? StringTable.DecodeAndCache(78, 827, 17);

    public static string Text079() => StringTable.Cache[79] ?? StringTable.DecodeAndCache(79, 844, 8);

    public static string Text080() => StringTable.Cache[80] ?? StringTable.DecodeAndCache(80, 852, 3);

    public static string Text081() => StringTable.Cache[81] ?? StringTable.DecodeAndCache(81, 855, 1);

    public static string Text082() => StringTable.Cache[82] ?? StringTable.DecodeAndCache(82, 856, 2);

    public static string Text083() => StringTable.Cache[83] ?? StringTable.DecodeAndCache(83, 858, 2);

    public static string Text084() => StringTable.Cache[84] ?? StringTable.DecodeAndCache(84, 860, 14);

    /// <summary>
    /// 69 bytes from 874. 874 + 69 = 943, the next offset.
    /// </summary>
    public static string Text085() => StringTable.Cache[85] ?? StringTable.DecodeAndCache(85, 874, 69);

    /// <summary>
    /// 76 bytes, the second-longest slice, from 943 to 1018.
    /// </summary>
    public static string Text086() => StringTable.Cache[86] ?? StringTable.DecodeAndCache(86, 943, 76);

    /// <summary>
    /// 1019 = 943 + 76. It covers 14 bytes, up to 1032.
    /// </summary>
    public static string Text087() => StringTable.Cache[87] ?? StringTable.DecodeAndCache(87, 1019, 14);

    public static string Text088() => StringTable.Cache[88] ?? StringTable.DecodeAndCache(88, 1033, 1);

    /// <summary>
    /// 27 bytes from 1034, directly after the 1-byte slice at 1033.
    /// </summary>
    public static string Text089() => StringTable.Cache[89] ?? StringTable.DecodeAndCache(89, 1034, 27);

    public static string Text090() => StringTable.Cache[90] ?? StringTable.DecodeAndCache(90, 1061, 5);

    public static string Text091() => StringTable.Cache[91] ?? StringTable.DecodeAndCache(91, 1066, 8);

    public static string Text092() => StringTable.Cache[92] ?? StringTable.DecodeAndCache(92, 1074, 12);

    public static string Text093() => StringTable.Cache[93] ?? StringTable.DecodeAndCache(93, 1086, 6);

    public static string Text094() => StringTable.Cache[94] ?? StringTable.DecodeAndCache(94, 1092, 6);

    public static string Text095() => StringTable.Cache[95] ?? StringTable.DecodeAndCache(95, 1098, 6);

    public static string Text096() => StringTable.Cache[96] ?? StringTable.DecodeAndCache(96, 1104, 6);

    public static string Text097() => StringTable.Cache[97] ?? StringTable.DecodeAndCache(97, 1110, 5);

    public static string Text098() => StringTable.Cache[98] ?? StringTable.DecodeAndCache(98, 1115, 13);

    public static string Text099() => StringTable.Cache[99] ?? StringTable.DecodeAndCache(99, 1128, 11);

    /// <summary>
    /// 23 bytes from 1139. 1139 + 23 = 1162, which holds a 1-byte slice.
    /// </summary>
    public static string Text100() => StringTable.Cache[100] ?? StringTable.DecodeAndCache(100, 1139, 23);

    public static string Text101() => StringTable.Cache[101] ?? StringTable.DecodeAndCache(101, 1162, 1);

    public static string Text102() => StringTable.Cache[102] ?? StringTable.DecodeAndCache(102, 1163, 9);

    /// <summary>
    /// 23 bytes from 1172. 1172 + 23 = 1195.
    /// </summary>
    public static string Text103() => StringTable.Cache[103] ?? StringTable.DecodeAndCache(103, 1172, 23);

    public static string Text104() => StringTable.Cache[104] ?? StringTable.DecodeAndCache(104, 1195, 3);

    public static string Text105() => StringTable.Cache[105] ?? StringTable.DecodeAndCache(105, 1198, 10);

    public static string Text106() => StringTable.Cache[106] ?? StringTable.DecodeAndCache(106, 1208, 16);

    public static string Text107() => StringTable.Cache[107] ?? StringTable.DecodeAndCache(107, 1224, 8);

    public static string Text108() => StringTable.Cache[108] ?? StringTable.DecodeAndCache(108, 1232, 6);

    public static string Text109() => StringTable.Cache[109] ?? StringTable.DecodeAndCache(109, 1238, 9);

    public static string Text110() => StringTable.Cache[110] ?? StringTable.DecodeAndCache(110, 1247, 9);

    public static string Text111() => StringTable.Cache[111] ?? StringTable.DecodeAndCache(111, 1256, 5);

    public static string Text112() => StringTable.Cache[112] ?? StringTable.DecodeAndCache(112, 1261, 9);

    public static string Text113() => StringTable.Cache[113] ?? StringTable.DecodeAndCache(113, 1270, 4);

    public static string Text114() => StringTable.Cache[114] ?? StringTable.DecodeAndCache(114, 1274, 6);

    public static string Text115() => StringTable.Cache[115] ?? StringTable.DecodeAndCache(115, 1280, 6);

    public static string Text116() => StringTable.Cache[116] ?? StringTable.DecodeAndCache(116, 1286, 4);

    public static string Text117() => StringTable.Cache[117] ?? StringTable.DecodeAndCache(117, 1290, 9);

    public static string Text118() => StringTable.Cache[118] ?? StringTable.DecodeAndCache(118, 1299, 9);

    public static string Text119() => StringTable.Cache[119] ?? StringTable.DecodeAndCache(119, 1308, 9);

    public static string Text120() => StringTable.Cache[120] ?? StringTable.DecodeAndCache(120, 1317, 3);

    public static string Text121() => StringTable.Cache[121] ?? StringTable.DecodeAndCache(121, 1320, 4);

    public static string Text122() => StringTable.Cache[122] ?? StringTable.DecodeAndCache(122, 1324, 6);

    public static string Text123() => StringTable.Cache[123] ?? StringTable.DecodeAndCache(123, 1330, 7);

    public static string Text124() => StringTable.Cache[124] ?? StringTable.DecodeAndCache(124, 1337, 9);

    public static string Text125() => StringTable.Cache[125] ?? StringTable.DecodeAndCache(125, 1346, 12);

    public static string Text126() => StringTable.Cache[126] ?? StringTable.DecodeAndCache(126, 1358, 9);

    public static string Text127() => StringTable.Cache[127] ?? StringTable.DecodeAndCache(127, 1367, 8);

    /// <summary>
    /// 49 bytes from 1375. 1375 + 49 = 1424.
    /// </summary>
    public static string Text128() => StringTable.Cache[128] ?? StringTable.DecodeAndCache(128, 1375, 49);

    /// <summary>
    /// 52 bytes from 1424. 1424 + 52 = 1476, where slot 130 begins.
    /// </summary>
    public static string Text129() => StringTable.Cache[129] ?? StringTable.DecodeAndCache(129, 1424, 52);

    public static string Text130() => StringTable.Cache[130] ?? StringTable.DecodeAndCache(130, 1476, 14);

    public static string Text131() => StringTable.Cache[131] ?? StringTable.DecodeAndCache(131, 1490, 10);

    /// <summary>
    /// 68 bytes from 1500. 1500 + 68 = 1568.
    /// </summary>
    public static string Text132() => StringTable.Cache[132] ?? StringTable.DecodeAndCache(132, 1500, 68);

    public static string Text133() => StringTable.Cache[133] ?? StringTable.DecodeAndCache(133, 1568, 9);

    public static string Text134() => StringTable.Cache[134] ?? StringTable.DecodeAndCache(134, 1577, 13);

    public static string Text135() => StringTable.Cache[135] ?? StringTable.DecodeAndCache(135, 1590, 13);

    public static string Text136() => StringTable.Cache[136] ?? StringTable.DecodeAndCache(136, 1603, 8);

    public static string Text137() => StringTable.Cache[137] ?? StringTable.DecodeAndCache(137, 1611, 6);

    public static string Text138() => StringTable.Cache[138] ?? StringTable.DecodeAndCache(138, 1617, 5);

    public static string Text139() => StringTable.Cache[139] ?? StringTable.DecodeAndCache(139, 1622, 8);

    public static string Text140() => StringTable.Cache[140] ?? StringTable.DecodeAndCache(140, 1630, 14);

    public static string Text141() => StringTable.Cache[141] ?? StringTable.DecodeAndCache(141, 1644, 9);

    /// <summary>
    /// 1 byte at 1653, followed by a 2-byte slice at 1654.
    /// </summary>
    public static string Text142() => StringTable.Cache[142] ?? StringTable.DecodeAndCache(142, 1653, 1);

    public static string Text143() => StringTable.Cache[143] ?? StringTable.DecodeAndCache(143, 1654, 2);

    public static string Text144() => StringTable.Cache[144] ?? StringTable.DecodeAndCache(144, 1656, 6);

    public static string Text145() => StringTable.Cache[145] ?? StringTable.DecodeAndCache(145, 1662, 5);

    public static string Text146() => StringTable.Cache[146] ?? StringTable.DecodeAndCache(146, 1667, 8);

    /// <summary>
    /// 59 bytes from 1675. 1675 + 59 = 1734.
    /// </summary>
    public static string Text147() => StringTable.Cache[147] ?? StringTable.DecodeAndCache(147, 1675, 59);

    /// <summary>
    /// 36 bytes from 1734. 1734 + 36 = 1770.
    /// </summary>
    public static string Text148() => StringTable.Cache[148] ?? StringTable.DecodeAndCache(148, 1734, 36);

    public static string Text149() => StringTable.Cache[149] ?? StringTable.DecodeAndCache(149, 1770, 12);

    public static string Text150() => StringTable.Cache[150] ?? StringTable.DecodeAndCache(150, 1782, 22);

    public static string Text151() => StringTable.Cache[151] ?? StringTable.DecodeAndCache(151, 1804, 7);

    /// <summary>
    /// 31 bytes from 1811. 1811 + 31 = 1842, the next offset.
    /// </summary>
    public static string Text152() => StringTable.Cache[152] ?? StringTable.DecodeAndCache(152, 1811, 31);

    public static string Text153() => StringTable.Cache[153] ?? StringTable.DecodeAndCache(153, 1842, 21);

    public static string Text154() => StringTable.Cache[154] ?? StringTable.DecodeAndCache(154, 1863, 10);

    public static string Text155() => StringTable.Cache[155] ?? StringTable.DecodeAndCache(155, 1873, 4);

    public static string Text156() => StringTable.Cache[156] ?? StringTable.DecodeAndCache(156, 1877, 4);

    public static string Text157() => StringTable.Cache[157] ?? StringTable.DecodeAndCache(157, 1881, 12);

    public static string Text158() => StringTable.Cache[158] ?? StringTable.DecodeAndCache(158, 1893, 11);

    public static string Text159() => StringTable.Cache[159] ?? StringTable.DecodeAndCache(159, 1904, 18);

    public static string Text160() => StringTable.Cache[160] ?? StringTable.DecodeAndCache(160, 1922, 4);

    public static string Text161() => StringTable.Cache[161] ?? StringTable.DecodeAndCache(161, 1926, 6);

    /// <summary>
    /// 20 bytes from 1932. 1932 + 20 = 1952.
    /// </summary>
    public static string Text162() => StringTable.Cache[162] ?? StringTable.DecodeAndCache(162, 1932, 20);

    public static string Text163() => StringTable.Cache[163] ?? StringTable.DecodeAndCache(163, 1952, 4);

    public static string Text164() => StringTable.Cache[164] ?? StringTable.DecodeAndCache(164, 1956, 11);

    public static string Text165() => StringTable.Cache[165] ?? StringTable.DecodeAndCache(165, 1967, 4);

    public static string Text166() => StringTable.Cache[166] ?? StringTable.DecodeAndCache(166, 1971, 13);

    public static string Text167() => StringTable.Cache[167] ?? StringTable.DecodeAndCache(167, 1984, 15);

    public static string Text168() => StringTable.Cache[168] ?? StringTable.DecodeAndCache(168, 1999, 17);

    /// <summary>
    /// 20 bytes from 2016. 2016 + 20 = 2036.
    /// </summary>
    public static string Text169() => StringTable.Cache[169] ?? StringTable.DecodeAndCache(169, 2016, 20);

    public static string Text170() => StringTable.Cache[170] ?? StringTable.DecodeAndCache(170, 2036, 9);

    /// <summary>
    /// 19 bytes from 2045. 2045 + 19 = 2064.
    /// </summary>
    public static string Text171() => StringTable.Cache[171] ?? StringTable.DecodeAndCache(171, 2045, 19);

    public static string Text172() => StringTable.Cache[172] ?? StringTable.DecodeAndCache(172, 2064, 10);

    public static string Text173() => StringTable.Cache[173] ?? StringTable.DecodeAndCache(173, 2074, 11);

    public static string Text174() => StringTable.Cache[174] ?? StringTable.DecodeAndCache(174, 2085, 12);

    public static string Text175() => StringTable.Cache[175] ?? StringTable.DecodeAndCache(175, 2097, 4);

    public static string Text176() => StringTable.Cache[176] ?? StringTable.DecodeAndCache(176, 2101, 5);

    public static string Text177() => StringTable.Cache[177] ?? StringTable.DecodeAndCache(177, 2106, 6);

    public static string Text178() => StringTable.Cache[178] ?? StringTable.DecodeAndCache(178, 2112, 8);

    public static string Text179() => StringTable.Cache[179] ?? StringTable.DecodeAndCache(179, 2120, 4);

    public static string Text180() => StringTable.Cache[180] ?? StringTable.DecodeAndCache(180, 2124, 4);

    public static string Text181() => StringTable.Cache[181] ?? StringTable.DecodeAndCache(181, 2128, 12);

    public static string Text182() => StringTable.Cache[182] ?? StringTable.DecodeAndCache(182, 2140, 9);

    public static string Text183() => StringTable.Cache[183] ?? StringTable.DecodeAndCache(183, 2149, 5);

    public static string Text184() => StringTable.Cache[184] ?? StringTable.DecodeAndCache(184, 2154, 11);

    public static string Text185() => StringTable.Cache[185] ?? StringTable.DecodeAndCache(185, 2165, 4);

    public static string Text186() => StringTable.Cache[186] ?? StringTable.DecodeAndCache(186, 2169, 6);

    public static string Text187() => StringTable.Cache[187] ?? StringTable.DecodeAndCache(187, 2175, 9);

    public static string Text188() => StringTable.Cache[188] ?? StringTable.DecodeAndCache(188, 2184, 4);

    /// <summary>
    /// 21 bytes from 2188. 2188 + 21 = 2209.
    /// </summary>
    public static string Text189() => StringTable.Cache[189] ?? StringTable.DecodeAndCache(189, 2188, 21);

    public static string Text190() => StringTable.Cache[190] ?? StringTable.DecodeAndCache(190, 2209, 16);

    public static string Text191() => StringTable.Cache[191] ?? StringTable.DecodeAndCache(191, 2225, 18);

    public static string Text192() => StringTable.Cache[192] ?? StringTable.DecodeAndCache(192, 2243, 22);

    /// <summary>
    /// 25 bytes from 2265. 2265 + 25 = 2290.
    /// </summary>
    public static string Text193() => StringTable.Cache[193] ?? StringTable.DecodeAndCache(193, 2265, 25);

    public static string Text194() => StringTable.Cache[194] ?? StringTable.DecodeAndCache(194, 2290, 22);

    public static string Text195() => StringTable.Cache[195] ?? StringTable.DecodeAndCache(195, 2312, 8);

    public static string Text196() => StringTable.Cache[196] ?? StringTable.DecodeAndCache(196, 2320, 20);

    public static string Text197() => StringTable.Cache[197] ?? StringTable.DecodeAndCache(197, 2340, 22);

    /// <summary>
    /// 24 bytes from 2362. 2362 + 24 = 2386.
    /// </summary>
    public static string Text198() => StringTable.Cache[198] ?? StringTable.DecodeAndCache(198, 2362, 24);

    public static string Text199() => StringTable.Cache[199] ?? StringTable.DecodeAndCache(199, 2386, 21);

    public static string Text200() => StringTable.Cache[200] ?? StringTable.DecodeAndCache(200, 2407, 9);

    public static string Text201() => StringTable.Cache[201] ?? StringTable.DecodeAndCache(201, 2416, 16);

    public static string Text202() => StringTable.Cache[202] ?? StringTable.DecodeAndCache(202, 2432, 16);

    public static string Text203() => StringTable.Cache[203] ?? StringTable.DecodeAndCache(203, 2448, 9);

    public static string Text204() => StringTable.Cache[204] ?? StringTable.DecodeAndCache(204, 2457, 3);

    public static string Text205() => StringTable.Cache[205] ?? StringTable.DecodeAndCache(205, 2460, 9);

    public static string Text206() => StringTable.Cache[206] ?? StringTable.DecodeAndCache(206, 2469, 3);

    public static string Text207() => StringTable.Cache[207] ?? StringTable.DecodeAndCache(207, 2472, 24);

    /// <summary>
    /// 31 bytes from 2496. 2496 + 31 = 2527.
    /// </summary>
    public static string Text208() => StringTable.Cache[208] ?? StringTable.DecodeAndCache(208, 2496, 31);

    public static string Text209() => StringTable.Cache[209] ?? StringTable.DecodeAndCache(209, 2527, 8);

    public static string Text210() => StringTable.Cache[210] ?? StringTable.DecodeAndCache(210, 2535, 13);

    public static string Text211() => StringTable.Cache[211] ?? StringTable.DecodeAndCache(211, 2548, 13);

    public static string Text212() => StringTable.Cache[212] ?? StringTable.DecodeAndCache(212, 2561, 7);

    public static string Text213() => StringTable.Cache[213] ?? StringTable.DecodeAndCache(213, 2568, 8);

    public static string Text214() => StringTable.Cache[214] ?? StringTable.DecodeAndCache(214, 2576, 17);

    public static string Text215() => StringTable.Cache[215] ?? StringTable.DecodeAndCache(215, 2593, 26);

    /// <summary>
    /// 29 bytes from 2619. 2619 + 29 = 2648.
    /// </summary>
    public static string Text216() => StringTable.Cache[216] ?? StringTable.DecodeAndCache(216, 2619, 29);

    public static string Text217() => StringTable.Cache[217] ?? StringTable.DecodeAndCache(217, 2648, 22);

    public static string Text218() => StringTable.Cache[218] ?? StringTable.DecodeAndCache(218, 2670, 9);

    public static string Text219() => StringTable.Cache[219] ?? StringTable.DecodeAndCache(219, 2679, 6);

    public static string Text220() => StringTable.Cache[220] ?? StringTable.DecodeAndCache(220, 2685, 15);

    public static string Text221() => StringTable.Cache[221] ?? StringTable.DecodeAndCache(221, 2700, 13);

    public static string Text222() => StringTable.Cache[222] ?? StringTable.DecodeAndCache(222, 2713, 9);

    public static string Text223() => StringTable.Cache[223] ?? StringTable.DecodeAndCache(223, 2722, 13);

    /// <summary>
    /// The first of four consecutive 10-byte slices, at 2735, 2745, 2755 and 2765. Each offset
    /// grows by exactly 10.
    /// </summary>
    public static string Text224() => StringTable.Cache[224] ?? StringTable.DecodeAndCache(224, 2735, 10);

    public static string Text225() => StringTable.Cache[225] ?? StringTable.DecodeAndCache(225, 2745, 10);

    public static string Text226() => StringTable.Cache[226] ?? StringTable.DecodeAndCache(226, 2755, 10);

    public static string Text227() => StringTable.Cache[227] ?? StringTable.DecodeAndCache(227, 2765, 10);

    /// <summary>
    /// 19 bytes from 2775. 2775 + 19 = 2794.
    /// </summary>
    public static string Text228() => StringTable.Cache[228] ?? StringTable.DecodeAndCache(228, 2775, 19);

    public static string Text229() => StringTable.Cache[229] ?? StringTable.DecodeAndCache(229, 2794, 6);

    public static string Text230() => StringTable.Cache[230] ?? StringTable.DecodeAndCache(230, 2800, 13);

    public static string Text231() => StringTable.Cache[231] ?? StringTable.DecodeAndCache(231, 2813, 14);

    public static string Text232() => StringTable.Cache[232] ?? StringTable.DecodeAndCache(232, 2827, 5);

    public static string Text233() => StringTable.Cache[233] ?? StringTable.DecodeAndCache(233, 2832, 5);

    public static string Text234() => StringTable.Cache[234] ?? StringTable.DecodeAndCache(234, 2837, 16);

    public static string Text235() => StringTable.Cache[235] ?? StringTable.DecodeAndCache(235, 2853, 9);

    public static string Text236() => StringTable.Cache[236] ?? StringTable.DecodeAndCache(236, 2862, 5);

    /// <summary>
    /// 1 byte at 2867. The next accessor takes the single byte at 2868.
    /// </summary>
    public static string Text237() => StringTable.Cache[237] ?? StringTable.DecodeAndCache(237, 2867, 1);

    /// <summary>
    /// 1 byte at 2868. Its neighbour starts at 2869.
    /// </summary>
    public static string Text238() => StringTable.Cache[238] ?? StringTable.DecodeAndCache(238, 2868, 1);

    public static string Text239() => StringTable.Cache[239] ?? StringTable.DecodeAndCache(239, 2869, 6);

    public static string Text240() => StringTable.Cache[240] ?? StringTable.DecodeAndCache(240, 2875, 10);

    public static string Text241() => StringTable.Cache[241] ?? StringTable.DecodeAndCache(241, 2885, 10);

    public static string Text242() => StringTable.Cache[242] ?? StringTable.DecodeAndCache(242, 2895, 8);

    public static string Text243() => StringTable.Cache[243] ?? StringTable.DecodeAndCache(243, 2903, 4);

    public static string Text244() => StringTable.Cache[244] ?? StringTable.DecodeAndCache(244, 2907, 10);

    public static string Text245() => StringTable.Cache[245] ?? StringTable.DecodeAndCache(245, 2917, 6);

    /// <summary>
    /// 24 bytes from 2923. 2923 + 24 = 2947.
    /// </summary>
    public static string Text246() => StringTable.Cache[246] ?? StringTable.DecodeAndCache(246, 2923, 24);

    /// <summary>
    /// 26 bytes from 2947. 2947 + 26 = 2973.
    /// </summary>
    public static string Text247() => StringTable.Cache[247] ?? StringTable.DecodeAndCache(247, 2947, 26);

    public static string Text248() => StringTable.Cache[248] ?? StringTable.DecodeAndCache(248, 2973, 11);

    public static string Text249() => StringTable.Cache[249] ?? StringTable.DecodeAndCache(249, 2984, 8);

    public static string Text250() => StringTable.Cache[250] ?? StringTable.DecodeAndCache(250, 2992, 8);

    public static string Text251() => StringTable.Cache[251] ?? StringTable.DecodeAndCache(251, 3000, 9);

    public static string Text252() => StringTable.Cache[252] ?? StringTable.DecodeAndCache(252, 3009, 19);

    public static string Text253() => StringTable.Cache[253] ?? StringTable.DecodeAndCache(253, 3028, 15);

    public static string Text254() => StringTable.Cache[254] ?? StringTable.DecodeAndCache(254, 3043, 10);

    public static string Text255() => StringTable.Cache[255] ?? StringTable.DecodeAndCache(255, 3053, 13);

    /// <summary>
    /// 43 bytes from 3066. 3066 + 43 = 3109.
    /// </summary>
    public static string Text256() => StringTable.Cache[256] ?? StringTable.DecodeAndCache(256, 3066, 43);

    public static string Text257() => StringTable.Cache[257] ?? StringTable.DecodeAndCache(257, 3109, 24);

    public static string Text258() => StringTable.Cache[258] ?? StringTable.DecodeAndCache(258, 3133, 12);

    public static string Text259() => StringTable.Cache[259] ?? StringTable.DecodeAndCache(259, 3145, 9);

    public static string Text260() => StringTable.Cache[260] ?? StringTable.DecodeAndCache(260, 3154, 8);

    public static string Text261() => StringTable.Cache[261] ?? StringTable.DecodeAndCache(261, 3162, 6);

    public static string Text262() => StringTable.Cache[262] ?? StringTable.DecodeAndCache(262, 3168, 10);

    public static string Text263() => StringTable.Cache[263] ?? StringTable.DecodeAndCache(263, 3178, 5);

    public static string Text264() => StringTable.Cache[264] ?? StringTable.DecodeAndCache(264, 3183, 18);

    public static string Text265() => StringTable.Cache[265] ?? StringTable.DecodeAndCache(265, 3201, 8);

    public static string Text266() => StringTable.Cache[266] ?? StringTable.DecodeAndCache(266, 3209, 6);

    public static string Text267() => StringTable.Cache[267] ?? StringTable.DecodeAndCache(267, 3215, 11);

    public static string Text268() => StringTable.Cache[268] ?? StringTable.DecodeAndCache(268, 3226, 13);

    /// <summary>
    /// 34 bytes from 3239. 3239 + 34 = 3273.
    /// </summary>
    public static string Text269() => StringTable.Cache[269] ?? StringTable.DecodeAndCache(269, 3239, 34);

    public static string Text270() => StringTable.Cache[270] ?? StringTable.DecodeAndCache(270, 3273, 4);

    public static string Text271() => StringTable.Cache[271] ?? StringTable.DecodeAndCache(271, 3277, 5);

    public static string Text272() => StringTable.Cache[272] ?? StringTable.DecodeAndCache(272, 3282, 18);

    public static string Text273() => StringTable.Cache[273] ?? StringTable.DecodeAndCache(273, 3300, 5);

    public static string Text274() => StringTable.Cache[274] ?? StringTable.DecodeAndCache(274, 3305, 15);

    public static string Text275() => StringTable.Cache[275] ?? StringTable.DecodeAndCache(275, 3320, 16);

    public static string Text276() => StringTable.Cache[276] ?? StringTable.DecodeAndCache(276, 3336, 13);

    public static string Text277() => StringTable.Cache[277] ?? StringTable.DecodeAndCache(277, 3349, 3);

    public static string Text278() => StringTable.Cache[278] ?? StringTable.DecodeAndCache(278, 3352, 16);

    public static string Text279() => StringTable.Cache[279] ?? StringTable.DecodeAndCache(279, 3368, 18);

    public static string Text280() => StringTable.Cache[280] ?? StringTable.DecodeAndCache(280, 3386, 11);

    public static string Text281() => StringTable.Cache[281] ?? StringTable.DecodeAndCache(281, 3397, 10);

    public static string Text282() => StringTable.Cache[282] ?? StringTable.DecodeAndCache(282, 3407, 11);

    public static string Text283() => StringTable.Cache[283] ?? StringTable.DecodeAndCache(283, 3418, 13);

    public static string Text284() => StringTable.Cache[284] ?? StringTable.DecodeAndCache(284, 3431, 18);

    /// <summary>
    /// 20 bytes from 3449. 3449 + 20 = 3469.
    /// </summary>
    public static string Text285() => StringTable.Cache[285] ?? StringTable.DecodeAndCache(285, 3449, 20);

    public static string Text286() => StringTable.Cache[286] ?? StringTable.DecodeAndCache(286, 3469, 14);

    public static string Text287() => StringTable.Cache[287] ?? StringTable.DecodeAndCache(287, 3483, 10);

    public static string Text288() => StringTable.Cache[288] ?? StringTable.DecodeAndCache(288, 3493, 15);

    public static string Text289() => StringTable.Cache[289] ?? StringTable.DecodeAndCache(289, 3508, 11);

    public static string Text290() => StringTable.Cache[290] ?? StringTable.DecodeAndCache(290, 3519, 14);

    public static string Text291() => StringTable.Cache[291] ?? StringTable.DecodeAndCache(291, 3533, 12);

    public static string Text292() => StringTable.Cache[292] ?? StringTable.DecodeAndCache(292, 3545, 8);

    public static string Text293() => StringTable.Cache[293] ?? StringTable.DecodeAndCache(293, 3553, 7);

    public static string Text294() => StringTable.Cache[294] ?? StringTable.DecodeAndCache(294, 3560, 9);

    public static string Text295() => StringTable.Cache[295] ?? StringTable.DecodeAndCache(295, 3569, 13);

    public static string Text296() => StringTable.Cache[296] ?? StringTable.DecodeAndCache(296, 3582, 10);

    public static string Text297() => StringTable.Cache[297] ?? StringTable.DecodeAndCache(297, 3592, 10);

    public static string Text298() => StringTable.Cache[298] ?? StringTable.DecodeAndCache(298, 3602, 12);

    public static string Text299() => StringTable.Cache[299] ?? StringTable.DecodeAndCache(299, 3614, 13);

    /// <summary>
    /// 17 bytes from 3627. 3627 + 17 = 3644.
    /// </summary>
    public static string Text300() => StringTable.Cache[300] ?? StringTable.DecodeAndCache(300, 3627, 17);

    public static string Text301() => StringTable.Cache[301] ?? StringTable.DecodeAndCache(301, 3644, 5);

    public static string Text302() => StringTable.Cache[302] ?? StringTable.DecodeAndCache(302, 3649, 9);

    public static string Text303() => StringTable.Cache[303] ?? StringTable.DecodeAndCache(303, 3658, 9);

    public static string Text304() => StringTable.Cache[304] ?? StringTable.DecodeAndCache(304, 3667, 8);

    public static string Text305() => StringTable.Cache[305] ?? StringTable.DecodeAndCache(305, 3675, 8);

    public static string Text306() => StringTable.Cache[306] ?? StringTable.DecodeAndCache(306, 3683, 10);

    public static string Text307() => StringTable.Cache[307] ?? StringTable.DecodeAndCache(307, 3693, 6);

    public static string Text308() => StringTable.Cache[308] ?? StringTable.DecodeAndCache(308, 3699, 7);

    public static string Text309() => StringTable.Cache[309] ?? StringTable.DecodeAndCache(309, 3706, 6);

    /// <summary>
    /// 1 byte at 3712, then 2 bytes at 3713, then 13 bytes from 3715.
    /// </summary>
    public static string Text310() => StringTable.Cache[310] ?? StringTable.DecodeAndCache(310, 3712, 1);

    public static string Text311() => StringTable.Cache[311] ?? StringTable.DecodeAndCache(311, 3713, 2);

    public static string Text312() => StringTable.Cache[312] ?? StringTable.DecodeAndCache(312, 3715, 13);

    public static string Text313() => StringTable.Cache[313] ?? StringTable.DecodeAndCache(313, 3728, 12);

    public static string Text314() => StringTable.Cache[314] ?? StringTable.DecodeAndCache(314, 3740, 11);

    public static string Text315() => StringTable.Cache[315] ?? StringTable.DecodeAndCache(315, 3751, 10);

    public static string Text316() => StringTable.Cache[316] ?? StringTable.DecodeAndCache(316, 3761, 14);

    public static string Text317() => StringTable.Cache[317] ?? StringTable.DecodeAndCache(317, 3775, 8);

    public static string Text318() => StringTable.Cache[318] ?? StringTable.DecodeAndCache(318, 3783, 16);

    public static string Text319() => StringTable.Cache[319] ?? StringTable.DecodeAndCache(319, 3799, 16);

    public static string Text320() => StringTable.Cache[320] ?? StringTable.DecodeAndCache(320, 3815, 13);

    public static string Text321() => StringTable.Cache[321] ?? StringTable.DecodeAndCache(321, 3828, 14);

    /// <summary>
    /// 19 bytes from 3842. 3842 + 19 = 3861.
    /// </summary>
    public static string Text322() => StringTable.Cache[322] ?? StringTable.DecodeAndCache(322, 3842, 19);

    public static string Text323() => StringTable.Cache[323] ?? StringTable.DecodeAndCache(323, 3861, 8);

    public static string Text324() => StringTable.Cache[324] ?? StringTable.DecodeAndCache(324, 3869, 7);

    public static string Text325() => StringTable.Cache[325] ?? StringTable.DecodeAndCache(325, 3876, 5);

    public static string Text326() => StringTable.Cache[326] ?? StringTable.DecodeAndCache(326, 3881, 8);

    public static string Text327() => StringTable.Cache[327] ?? StringTable.DecodeAndCache(327, 3889, 7);

    public static string Text328() => StringTable.Cache[328] ?? StringTable.DecodeAndCache(328, 3896, 9);

    public static string Text329() => StringTable.Cache[329] ?? StringTable.DecodeAndCache(329, 3905, 10);

    public static string Text330() => StringTable.Cache[330] ?? StringTable.DecodeAndCache(330, 3915, 7);

    public static string Text331() => StringTable.Cache[331] ?? StringTable.DecodeAndCache(331, 3922, 10);

    public static string Text332() => StringTable.Cache[332] ?? StringTable.DecodeAndCache(332, 3932, 9);

    /// <summary>
    /// 41 bytes from 3941. 3941 + 41 = 3982.
    /// </summary>
    public static string Text333() => StringTable.Cache[333] ?? StringTable.DecodeAndCache(333, 3941, 41);

    public static string Text334() => StringTable.Cache[334] ?? StringTable.DecodeAndCache(334, 3982, 11);

    public static string Text335() => StringTable.Cache[335] ?? StringTable.DecodeAndCache(335, 3993, 26);

    /// <summary>
    /// 36 bytes from 4019. 4019 + 36 = 4055.
    /// </summary>
    public static string Text336() => StringTable.Cache[336] ?? StringTable.DecodeAndCache(336, 4019, 36);

    public static string Text337() => StringTable.Cache[337] ?? StringTable.DecodeAndCache(337, 4055, 11);

    public static string Text338() => StringTable.Cache[338] ?? StringTable.DecodeAndCache(338, 4066, 10);

    public static string Text339() => StringTable.Cache[339] ?? StringTable.DecodeAndCache(339, 4076, 13);

    public static string Text340() => StringTable.Cache[340] ?? StringTable.DecodeAndCache(340, 4089, 9);

    public static string Text341() => StringTable.Cache[341] ?? StringTable.DecodeAndCache(341, 4098, 11);

    public static string Text342() => StringTable.Cache[342] ?? StringTable.DecodeAndCache(342, 4109, 12);

    public static string Text343() => StringTable.Cache[343] ?? StringTable.DecodeAndCache(343, 4121, 14);

    public static string Text344() => StringTable.Cache[344] ?? StringTable.DecodeAndCache(344, 4135, 14);

    public static string Text345() => StringTable.Cache[345] ?? StringTable.DecodeAndCache(345, 4149, 7);

    public static string Text346() => StringTable.Cache[346] ?? StringTable.DecodeAndCache(346, 4156, 13);

    /// <summary>
    /// 23 bytes from 4169. 4169 + 23 = 4192.
    /// </summary>
    public static string Text347() => StringTable.Cache[347] ?? StringTable.DecodeAndCache(347, 4169, 23);

    public static string Text348() => StringTable.Cache[348] ?? StringTable.DecodeAndCache(348, 4192, 14);

    public static string Text349() => StringTable.Cache[349] ?? StringTable.DecodeAndCache(349, 4206, 7);

    public static string Text350() => StringTable.Cache[350] ?? StringTable.DecodeAndCache(350, 4213, 9);

    public static string Text351() => StringTable.Cache[351] ?? StringTable.DecodeAndCache(351, 4222, 2);

    public static string Text352() => StringTable.Cache[352] ?? StringTable.DecodeAndCache(352, 4224, 6);

    public static string Text353() => StringTable.Cache[353] ?? StringTable.DecodeAndCache(353, 4230, 1);

    public static string Text354() => StringTable.Cache[354] ?? StringTable.DecodeAndCache(354, 4231, 8);

    public static string Text355() => StringTable.Cache[355] ?? StringTable.DecodeAndCache(355, 4239, 11);

    /// <summary>
    /// 35 bytes from 4250. 4250 + 35 = 4285.
    /// </summary>
    public static string Text356() => StringTable.Cache[356] ?? StringTable.DecodeAndCache(356, 4250, 35);

    public static string Text357() => StringTable.Cache[357] ?? StringTable.DecodeAndCache(357, 4285, 7);

    public static string Text358() => StringTable.Cache[358] ?? StringTable.DecodeAndCache(358, 4292, 6);

    /// <summary>
    /// 37 bytes from 4298. 4298 + 37 = 4335.
    /// </summary>
    public static string Text359() => StringTable.Cache[359] ?? StringTable.DecodeAndCache(359, 4298, 37);

    public static string Text360() => StringTable.Cache[360] ?? StringTable.DecodeAndCache(360, 4335, 2);

    /// <summary>
    /// 1 byte at 4337. The 24-byte slice that follows starts at 4338.
    /// </summary>
    public static string Text361() => StringTable.Cache[361] ?? StringTable.DecodeAndCache(361, 4337, 1);

    /// <summary>
    /// 24 bytes from 4338 to 4361. A 1-byte slice follows at 4362.
    /// </summary>
    public static string Text362() => StringTable.Cache[362] ?? StringTable.DecodeAndCache(362, 4338, 24);

    public static string Text363() => StringTable.Cache[363] ?? StringTable.DecodeAndCache(363, 4362, 1);

    public static string Text364() => StringTable.Cache[364] ?? StringTable.DecodeAndCache(364, 4363, 15);

    /// <summary>
    /// 1 byte at 4378. Slots 363, 365 and 367 are all 1-byte slices, at 4362, 4378 and 4382.
    /// </summary>
    public static string Text365() => StringTable.Cache[365] ?? StringTable.DecodeAndCache(365, 4378, 1);

    public static string Text366() => StringTable.Cache[366] ?? StringTable.DecodeAndCache(366, 4379, 3);

    public static string Text367() => StringTable.Cache[367] ?? StringTable.DecodeAndCache(367, 4382, 1);

    public static string Text368() => StringTable.Cache[368] ?? StringTable.DecodeAndCache(368, 4383, 2);

    public static string Text369() => StringTable.Cache[369] ?? StringTable.DecodeAndCache(369, 4385, 4);

    public static string Text370() => StringTable.Cache[370] ?? StringTable.DecodeAndCache(370, 4389, 11);

    public static string Text371() => StringTable.Cache[371] ?? StringTable.DecodeAndCache(371, 4400, 6);

    public static string Text372() => StringTable.Cache[372] ?? StringTable.DecodeAndCache(372, 4406, 11);

    public static string Text373() => StringTable.Cache[373] ?? StringTable.DecodeAndCache(373, 4417, 10);

    public static string Text374() => StringTable.Cache[374] ?? StringTable.DecodeAndCache(374, 4427, 8);

    public static string Text375() => StringTable.Cache[375] ?? StringTable.DecodeAndCache(375, 4435, 8);

    public static string Text376() => StringTable.Cache[376] ?? StringTable.DecodeAndCache(376, 4443, 13);

    public static string Text377() => StringTable.Cache[377] ?? StringTable.DecodeAndCache(377, 4456, 11);

    public static string Text378() => StringTable.Cache[378] ?? StringTable.DecodeAndCache(378, 4467, 13);

    public static string Text379() => StringTable.Cache[379] ?? StringTable.DecodeAndCache(379, 4480, 10);

    public static string Text380() => StringTable.Cache[380] ?? StringTable.DecodeAndCache(380, 4490, 5);

    public static string Text381() => StringTable.Cache[381] ?? StringTable.DecodeAndCache(381, 4495, 6);

    public static string Text382() => StringTable.Cache[382] ?? StringTable.DecodeAndCache(382, 4501, 15);

    /// <summary>
    /// 20 bytes from 4516. 4516 + 20 = 4536.
    /// </summary>
    public static string Text383() => StringTable.Cache[383] ?? StringTable.DecodeAndCache(383, 4516, 20);

    /// <summary>
    /// 9 bytes from 4536. 4536 + 9 = 4545.
    /// </summary>
    public static string Text384() => StringTable.Cache[384] ?? StringTable.DecodeAndCache(384, 4536, 9);

    /// <summary>
    /// 14 bytes from 4545. 4545 + 14 = 4559, where the final slice starts.
    /// </summary>
    public static string Text385() => StringTable.Cache[385] ?? StringTable.DecodeAndCache(385, 4545, 14);

    /// <summary>
    /// Last accessor and highest cache index. Its slice is bytes 4559 to 4565 (4559 + 7 = 4566),
    /// which sets both minimum sizes: 387 cache slots and 4566 buffer bytes. Adding an entry means
    /// using index 387 and offset 4566, and growing both arrays to match.
    /// </summary>
    public static string Text386() => StringTable.Cache[386] ?? StringTable.DecodeAndCache(386, 4559, 7);
}
