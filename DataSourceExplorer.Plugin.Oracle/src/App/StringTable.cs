/*
 * Stores 83 strings as one masked UTF-8 byte block and returns each through its own accessor,
 * which decodes it the first time it is asked for and caches the result. The static constructor
 * builds the block and unmasks it in place before any accessor can run, so every later read sees
 * plain UTF-8 bytes. Each GetStringN first checks StringCache slot N. Only when that slot is null
 * does it call Decode with the slot's fixed byte offset and length. Decode turns that slice into a
 * string and stores it in the slot, so each string is decoded once. The slices sit end to end:
 * each offset equals the previous offset plus the previous count.
 */
namespace App
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Reflection;
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// Masked as written in the static constructor, then unmasked in place there. After that it
        /// holds plain UTF-8, and every accessor's offset and count index into it. The slices run
        /// back to back from byte 0 up to, but not including, byte 2019.
        /// </summary>
        internal static byte[] EncodedBytes;
        /// <summary>
        /// Holds one slot per accessor, 83 in all, created by the static constructor. A null slot
        /// means that string has not been decoded yet. Slot N is written only through Decode,
        /// called from GetStringN with index N.
        /// </summary>
        internal static string[] StringCache;
        /// <summary>
        /// Reads count bytes starting at offset as UTF-8, so the string can have fewer characters
        /// than count when multi-byte sequences occur. It stores the value before returning so that
        /// the caller's null check finds it next time. If offset plus count runs past the array,
        /// Encoding.GetString throws. An index of 83 or more throws on the array store. Concurrent
        /// first calls may each decode and write an equal string, and the last write stays.
        /// </summary>
        private static string Decode(int index, int offset, int count)
        {
            string value = global::System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, count);
            StringCache[index] = value;
            return value;
        }
        /// <summary>
        /// All accessors follow this pattern: the null-coalescing operator returns the cached slot
        /// when it is filled and otherwise decodes. Here the slice is bytes 0 through 37, that is,
        /// offset 0 with count 38.
        /// </summary>
        public static string GetString0()
        {
            return StringCache[0] ?? Decode(0, 0, 38);
        }
        public static string GetString1()
        {
            // Offset 38 is where slot 0's slice ends (0 + 38). These 12 bytes run to byte 49, so
            // the next accessor starts at 50.
            return StringCache[1] ?? Decode(1, 38, 12);
        }
        public static string GetString2()
        {
            // Traced: 38 + 12 = 50, and 50 + 8 = 58 gives the next accessor's offset.
            return StringCache[2] ?? Decode(2, 50, 8);
        }
        public static string GetString3()
        {
            return StringCache[3] ?? Decode(3, 58, 5);
        }
        public static string GetString4()
        {
            return StringCache[4] ?? Decode(4, 63, 8);
        }
        public static string GetString5()
        {
            return StringCache[5] ?? Decode(5, 71, 13);
        }
        public static string GetString6()
        {
            return StringCache[6] ?? Decode(6, 84, 4);
        }
        public static string GetString7()
        {
            return StringCache[7] ?? Decode(7, 88, 13);
        }
        public static string GetString8()
        {
            return StringCache[8] ?? Decode(8, 101, 14);
        }
        public static string GetString9()
        {
            // A count of 1 reads one byte, so the result has at most one character.
            return StringCache[9] ?? Decode(9, 115, 1);
        }
        public static string GetString10()
        {
            // Offset 116 follows slot 9's one byte at 115. These 20 bytes end at 135, and slot 11
            // begins at 136.
            return StringCache[10] ?? Decode(10, 116, 20);
        }
        public static string GetString11()
        {
            return StringCache[11] ?? Decode(11, 136, 1);
        }
        public static string GetString12()
        {
            return StringCache[12] ?? Decode(12, 137, 2);
        }
        public static string GetString13()
        {
            // A zero count gives an empty, non-null string, so it is cached like any other and
            // later calls skip Decode. Nothing is consumed, so offset 139 is also where the next
            // accessor starts.
            return StringCache[13] ?? Decode(13, 139, 0);
        }
        public static string GetString14()
        {
            // Shares offset 139 with slot 13 because that slot's count is zero. These 4 bytes run
            // to 142.
            return StringCache[14] ?? Decode(14, 139, 4);
        }
        public static string GetString15()
        {
            return StringCache[15] ?? Decode(15, 143, 6);
        }
        public static string GetString16()
        {
            return StringCache[16] ?? Decode(16, 149, 9);
        }
        public static string GetString17()
        {
            return StringCache[17] ?? Decode(17, 158, 4);
        }
        public static string GetString18()
        {
            return StringCache[18] ?? Decode(18, 162, 4);
        }
        public static string GetString19()
        {
            return StringCache[19] ?? Decode(19, 166, 7);
        }
        public static string GetString20()
        {
            return StringCache[20] ?? Decode(20, 173, 12);
        }
        public static string GetString21()
        {
            return StringCache[21] ?? Decode(21, 185, 11);
        }
        public static string GetString22()
        {
            return StringCache[22] ?? Decode(22, 196, 3);
        }
        public static string GetString23()
        {
            return StringCache[23] ?? Decode(23, 199, 7);
        }
        public static string GetString24()
        {
            return StringCache[24] ?? Decode(24, 206, 4);
        }
        public static string GetString25()
        {
            return StringCache[25] ?? Decode(25, 210, 8);
        }
        public static string GetString26()
        {
            return StringCache[26] ?? Decode(26, 218, 8);
        }
        public static string GetString27()
        {
            return StringCache[27] ?? Decode(27, 226, 1);
        }
        public static string GetString28()
        {
            return StringCache[28] ?? Decode(28, 227, 1);
        }
        public static string GetString29()
        {
            // Reads a 42-byte slice from 228 through 269. The next offset, 270, is 228 + 42.
            return StringCache[29] ?? Decode(29, 228, 42);
        }
        public static string GetString30()
        {
            return StringCache[30] ?? Decode(30, 270, 7);
        }
        public static string GetString31()
        {
            // Reads 21 bytes from 277 through 297, and 277 + 21 = 298 is slot 32's offset.
            return StringCache[31] ?? Decode(31, 277, 21);
        }
        public static string GetString32()
        {
            return StringCache[32] ?? Decode(32, 298, 3);
        }
        public static string GetString33()
        {
            return StringCache[33] ?? Decode(33, 301, 9);
        }
        public static string GetString34()
        {
            return StringCache[34] ?? Decode(34, 310, 1);
        }
        public static string GetString35()
        {
            return StringCache[35] ?? Decode(35, 311, 8);
        }
        public static string GetString36()
        {
            return StringCache[36] ?? Decode(36, 319, 9);
        }
        public static string GetString37()
        {
            return StringCache[37] ?? Decode(37, 328, 1);
        }
        public static string GetString38()
        {
            return StringCache[38] ?? Decode(38, 329, 9);
        }
        public static string GetString39()
        {
            return StringCache[39] ?? Decode(39, 338, 10);
        }
        public static string GetString40()
        {
            return StringCache[40] ?? Decode(40, 348, 4);
        }
        public static string GetString41()
        {
            return StringCache[41] ?? Decode(41, 352, 5);
        }
        public static string GetString42()
        {
            return StringCache[42] ?? Decode(42, 357, 5);
        }
        public static string GetString43()
        {
            return StringCache[43] ?? Decode(43, 362, 6);
        }
        public static string GetString44()
        {
            return StringCache[44] ?? Decode(44, 368, 6);
        }
        public static string GetString45()
        {
            return StringCache[45] ?? Decode(45, 374, 7);
        }
        public static string GetString46()
        {
            return StringCache[46] ?? Decode(46, 381, 1);
        }
        public static string GetString47()
        {
            return StringCache[47] ?? Decode(47, 382, 7);
        }
        public static string GetString48()
        {
            return StringCache[48] ?? Decode(48, 389, 3);
        }
        public static string GetString49()
        {
            return StringCache[49] ?? Decode(49, 392, 3);
        }
        public static string GetString50()
        {
            return StringCache[50] ?? Decode(50, 395, 3);
        }
        public static string GetString51()
        {
            return StringCache[51] ?? Decode(51, 398, 6);
        }
        public static string GetString52()
        {
            return StringCache[52] ?? Decode(52, 404, 6);
        }
        public static string GetString53()
        {
            return StringCache[53] ?? Decode(53, 410, 6);
        }
        public static string GetString54()
        {
            return StringCache[54] ?? Decode(54, 416, 6);
        }
        public static string GetString55()
        {
            return StringCache[55] ?? Decode(55, 422, 6);
        }
        public static string GetString56()
        {
            return StringCache[56] ?? Decode(56, 428, 5);
        }
        public static string GetString57()
        {
            return StringCache[57] ?? Decode(57, 433, 5);
        }
        public static string GetString58()
        {
            return StringCache[58] ?? Decode(58, 438, 5);
        }
        public static string GetString59()
        {
            return StringCache[59] ?? Decode(59, 443, 7);
        }
        public static string GetString60()
        {
            return StringCache[60] ?? Decode(60, 450, 7);
        }
        public static string GetString61()
        {
            // Offset 457 plus 17 gives 474, where slot 62's long slice begins.
            return StringCache[61] ?? Decode(61, 457, 17);
        }
        public static string GetString62()
        {
            // One of the longer slices: 230 bytes from 474 through 703. Slot 63 starts at 474 +
            // 230 = 704.
            return StringCache[62] ?? Decode(62, 474, 230);
        }
        public static string GetString63()
        {
            return StringCache[63] ?? Decode(63, 704, 7);
        }
        public static string GetString64()
        {
            return StringCache[64] ?? Decode(64, 711, 7);
        }
        public static string GetString65()
        {
            return StringCache[65] ?? Decode(65, 718, 1);
        }
        public static string GetString66()
        {
            // Reads 244 bytes starting at 719. The slice ends at 962, so slot 67 begins at 963.
            return StringCache[66] ?? Decode(66, 719, 244);
        }
        public static string GetString67()
        {
            // The largest slice: 593 bytes from 963 through 1555. 963 + 593 = 1556 is slot 68's
            // offset.
            return StringCache[67] ?? Decode(67, 963, 593);
        }
        public static string GetString68()
        {
            // Reads 71 bytes from 1556 through 1626, followed by slot 69 at 1627.
            return StringCache[68] ?? Decode(68, 1556, 71);
        }
        public static string GetString69()
        {
            return StringCache[69] ?? Decode(69, 1627, 5);
        }
        public static string GetString70()
        {
            // Reads 68 bytes from 1632 through 1699. Slot 71 begins at 1700.
            return StringCache[70] ?? Decode(70, 1632, 68);
        }
        public static string GetString71()
        {
            return StringCache[71] ?? Decode(71, 1700, 4);
        }
        public static string GetString72()
        {
            return StringCache[72] ?? Decode(72, 1704, 20);
        }
        public static string GetString73()
        {
            return StringCache[73] ?? Decode(73, 1724, 18);
        }
        public static string GetString74()
        {
            // Reads 54 bytes from 1742; 1742 + 54 = 1796 is slot 75's offset.
            return StringCache[74] ?? Decode(74, 1742, 54);
        }
        public static string GetString75()
        {
            return StringCache[75] ?? Decode(75, 1796, 16);
        }
        public static string GetString76()
        {
            return StringCache[76] ?? Decode(76, 1812, 7);
        }
        public static string GetString77()
        {
            return StringCache[77] ?? Decode(77, 1819, 6);
        }
        public static string GetString78()
        {
            // Reads 118 bytes from 1825 through 1942; 1825 + 118 = 1943 is where slot 79 starts.
            return StringCache[78] ?? Decode(78, 1825, 118);
        }
        public static string GetString79()
        {
            return StringCache[79] ?? Decode(79, 1943, 6);
        }
        public static string GetString80()
        {
            return StringCache[80] ?? Decode(80, 1949, 21);
        }
        public static string GetString81()
        {
            // Offset 1970 is 1949 + 21, the end of slot 80's slice.
            return StringCache[81] ?? Decode(81, 1970, 18);
        }
        public static string GetString82()
        {
            // The last slice: 31 bytes from 1988 through 2018. The byte block must therefore hold
            // at least 2019 bytes for this call to succeed.
            return StringCache[82] ?? Decode(82, 1988, 31);
        }
        /// <summary>
        /// Runs once, before the first access to any static member of this class. Any accessor call
        /// therefore finds a created cache array and an already unmasked byte block.
        /// </summary>
        static StringTable()
        {
            // One slot for each accessor, GetString0 through GetString82. All slots start null, so
            // the first call to each accessor decodes.
            StringCache = new string[83];
            // Stored masked. The bytes are not valid UTF-8 text for the accessors until the loop
            // below has run over the whole array.
            EncodedBytes = new byte[] { 229, 217, 201, 202, 194, 202, 140, 133, 237, 209, 193, 194, 202, 194, 138, 232, 219, 213, 217, 222, 219, 219, 248, 220, 198, 210, 241, 210, 213, 210, 199, 198, 164, 200, 231, 251, 235, 166, 200, 236, 246, 226, 160, 210, 233, 242, 246, 230, 255, 166, 205, 234, 251, 237, 188, 212, 246, 174, 216, 254, 229, 227, 169, 198, 143, 153, 158, 128, 141, 138, 209, 190, 135, 145, 150, 136, 133, 130, 196, 171, 155, 150, 157, 196, 173, 182, 184, 192, 129, 155, 159, 134, 214, 132, 151, 157, 175, 166, 169, 186, 245, 188, 169, 161, 167, 160, 180, 225, 236, 231, 162, 183, 181, 182, 248, 247, 254, 168, 180, 184, 160, 182, 240, 131, 153, 128, 154, 128, 103, 11, 20, 20, 14, 26, 28, 22, 0, 1, 2, 105, 73, 84, 80, 118, 95, 73, 78, 92, 76, 14, 14, 10, 28, 3, 30, 1, 24, 6, 100, 90, 120, 127, 57, 60, 60, 62, 95, 104, 112, 117, 105, 98, 99, 84, 97, 119, 108, 114, 123, 124, 62, 81, 125, 112, 119, 64, 117, 99, 96, 126, 119, 112, 36, 10, 5, 12, 61, 38, 40, 56, 17, 6, 18, 65, 47, 3, 49, 22, 31, 9, 45, 10, 27, 13, 18, 28, 31, 22, 32, 16, 5, 4, 3, 26, 56, 47, 114, 102, 102, 11, 9, 30, 1, 17, 9, 17, 18, 14, 11, 11, 103, 115, 25, 29, 26, 13, 25, 14, 1, 110, 120, 1, 4, 24, 0, 26, 233, 228, 228, 148, 250, 236, 252, 132, 138, 235, 239, 242, 242, 154, 141, 141, 234, 244, 234, 237, 131, 150, 149, 149, 241, 252, 254, 255, 243, 244, 224, 234, 206, 202, 220, 200, 179, 167, 223, 196, 198, 190, 169, 168, 175, 215, 229, 246, 233, 236, 247, 235, 250, 162, 167, 203, 211, 193, 211, 217, 215, 197, 166, 195, 171, 185, 171, 161, 175, 189, 222, 197, 203, 173, 182, 160, 180, 164, 172, 164, 168, 201, 182, 175, 191, 173, 191, 181, 179, 161, 194, 217, 181, 191, 181, 167, 137, 131, 137, 155, 230, 129, 143, 133, 131, 145, 142, 130, 142, 134, 150, 237, 148, 142, 149, 155, 155, 141, 146, 136, 159, 145, 149, 131, 254, 251, 185, 176, 89, 88, 73, 78, 75, 124, 117, 126, 122, 103, 98, 101, 111, 119, 119, 124, 105, 111, 125, 116, 109, 102, 111, 112, 115, 125, 116, 115, 101, 121, 121, 101, 69, 89, 76, 90, 87, 92, 79, 89, 90, 80, 89, 82, 73, 82, 80, 73, 84, 86, 92, 74, 71, 76, 75, 80, 65, 74, 67, 94, 68, 83, 80, 84, 62, 42, 39, 37, 47, 63, 63, 52, 49, 36, 51, 44, 39, 35, 41, 44, 52, 36, 49, 55, 42, 58, 46, 51, 51, 63, 122, 34, 51, 59, 49, 54, 30, 107, 11, 6, 2, 26, 1, 3, 29, 10, 4, 109, 76, 103, 100, 101, 122, 123, 120, 121, 29, 16, 16, 8, 31, 29, 15, 31, 23, 26, 17, 121, 160, 139, 136, 137, 142, 143, 140, 141, 230, 226, 244, 224, 249, 243, 253, 245, 255, 151, 178, 153, 158, 159, 156, 157, 146, 147, 244, 240, 226, 246, 235, 249, 207, 197, 207, 221, 198, 163, 134, 173, 162, 163, 160, 161, 166, 167, 192, 196, 206, 218, 199, 201, 204, 218, 223, 212, 193, 218, 223, 223, 186, 157, 180, 181, 202, 203, 200, 201, 206, 171, 173, 185, 163, 188, 179, 162, 167, 171, 161, 201, 240, 219, 216, 217, 222, 223, 220, 221, 188, 166, 188, 189, 183, 181, 184, 176, 192, 235, 232, 143, 156, 128, 129, 237, 131, 143, 140, 158, 146, 134, 134, 154, 153, 148, 148, 140, 147, 145, 143, 215, 242, 132, 152, 148, 132, 146, 244, 154, 125, 101, 109, 123, 14, 18, 12, 23, 82, 124, 79, 86, 72, 66, 86, 47, 26, 27, 24, 120, 112, 123, 28, 105, 115, 113, 124, 116, 105, 121, 117, 120, 79, 43, 53, 41, 52, 127, 83, 121, 99, 97, 108, 100, 12, 39, 75, 87, 94, 94, 74, 57, 92, 70, 60, 94, 93, 95, 69, 92, 88, 72, 93, 81, 26, 52, 7, 30, 0, 10, 30, 29, 61, 23, 1, 3, 10, 2, 61, 111, 41, 62, 52, 60, 61, 43, 92, 28, 17, 16, 94, 50, 57, 59, 33, 56, 4, 20, 6, 8, 3, 10, 70, 109, 98, 5, 18, 14, 11, 103, 5, 9, 22, 4, 27, 22, 16, 12, 8, 15, 19, 26, 30, 5, 5, 119, 53, 54, 160, 139, 136, 227, 225, 230, 226, 141, 227, 239, 236, 254, 229, 232, 234, 246, 229, 248, 247, 245, 235, 242, 242, 238, 146, 210, 211, 210, 188, 151, 148, 149, 170, 196, 198, 169, 239, 236, 162, 194, 213, 205, 197, 211, 166, 186, 164, 228, 249, 248, 182, 214, 201, 209, 217, 207, 152, 179, 176, 177, 215, 217, 208, 181, 139, 136, 198, 170, 161, 161, 191, 185, 176, 162, 169, 175, 178, 184, 170, 164, 183, 190, 216, 196, 222, 158, 159, 158, 220, 176, 191, 191, 165, 163, 166, 180, 131, 133, 156, 150, 128, 142, 129, 136, 200, 227, 151, 137, 131, 149, 129, 229, 187, 184, 246, 154, 145, 145, 143, 137, 128, 146, 153, 159, 130, 136, 128, 140, 122, 110, 8, 20, 14, 8, 124, 10, 40, 3, 0, 1, 103, 105, 96, 5, 91, 88, 22, 118, 105, 113, 121, 111, 18, 14, 16, 11, 70, 104, 91, 66, 100, 110, 122, 3, 46, 47, 44, 76, 76, 71, 32, 96, 101, 41, 80, 68, 88, 87, 93, 70, 80, 94, 81, 88, 50, 46, 48, 43, 102, 72, 96, 116, 8, 7, 13, 99, 61, 42, 32, 40, 33, 55, 64, 0, 72, 36, 43, 41, 47, 54, 54, 38, 48, 62, 49, 56, 82, 50, 35, 81, 48, 60, 43, 54, 5, 7, 29, 4, 0, 99, 70, 109, 98, 99, 96, 97, 102, 103, 39, 26, 40, 117, 23, 14, 16, 26, 14, 125, 114, 115, 112, 113, 23, 4, 116, 5, 225, 244, 231, 254, 224, 234, 254, 129, 168, 131, 128, 129, 134, 135, 132, 133, 217, 228, 202, 151, 234, 254, 254, 241, 247, 236, 254, 240, 251, 242, 148, 244, 217, 171, 216, 194, 209, 219, 205, 207, 206, 198, 172, 139, 166, 167, 164, 165, 186, 187, 184, 248, 193, 237, 178, 222, 221, 223, 197, 220, 216, 200, 218, 212, 167, 174, 200, 168, 189, 207, 188, 166, 189, 160, 175, 173, 179, 170, 170, 239, 218, 219, 190, 171, 177, 178, 220, 188, 190, 191, 175, 178, 185, 185, 167, 161, 152, 138, 129, 135, 154, 156, 236, 174, 200, 227, 224, 139, 137, 142, 138, 229, 155, 151, 148, 134, 157, 144, 146, 142, 141, 144, 159, 157, 131, 154, 154, 134, 10, 74, 34, 9, 14, 15, 12, 98, 108, 3, 67, 15, 105, 112, 106, 96, 104, 27, 5, 25, 95, 17, 115, 106, 124, 118, 98, 59, 22, 23, 20, 116, 68, 79, 40, 106, 32, 76, 67, 67, 81, 87, 82, 64, 79, 73, 80, 90, 84, 90, 85, 92, 62, 34, 60, 124, 60, 80, 95, 95, 69, 67, 70, 84, 35, 37, 60, 54, 32, 46, 33, 40, 104, 67, 64, 43, 41, 46, 42, 69, 59, 55, 52, 38, 61, 48, 50, 46, 38, 33, 49, 56, 56, 35, 39, 85, 41, 20, 58, 67, 110, 111, 108, 109, 13, 13, 96, 34, 104, 21, 27, 10, 13, 21, 29, 11, 126, 98, 124, 62, 13, 33, 126, 30, 1, 25, 17, 7, 160, 139, 136, 137, 239, 225, 232, 141, 193, 141, 242, 254, 229, 232, 234, 246, 238, 233, 249, 240, 240, 235, 227, 243, 243, 254, 245, 145, 139, 151, 215, 234, 248, 165, 203, 198, 192, 220, 216, 223, 195, 202, 206, 213, 217, 201, 197, 200, 223, 145, 184, 185, 212, 208, 213, 211, 178, 210, 220, 221, 201, 212, 219, 219, 185, 180, 171, 166, 162, 186, 161, 163, 177, 195, 129, 190, 148, 237, 196, 197, 218, 219, 183, 183, 222, 156, 163, 143, 220, 188, 167, 191, 179, 165, 212, 200, 234, 170, 151, 187, 224, 128, 155, 131, 135, 145, 202, 225, 230, 231, 133, 139, 158, 251, 187, 134, 172, 241, 159, 146, 156, 128, 132, 131, 151, 158, 154, 129, 117, 101, 105, 100, 107, 15, 17, 13, 67, 124, 82, 15, 101, 104, 106, 118, 110, 105, 121, 112, 112, 107, 99, 115, 115, 126, 117, 59, 22, 23, 20, 116, 68, 79, 40, 104, 32, 95, 67, 94, 75, 87, 73, 78, 72, 39, 57, 37, 123, 68, 106, 55, 78, 80, 79, 84, 70, 90, 95, 95, 28, 55, 67, 93, 47, 57, 45, 73, 13, 65, 47, 34, 44, 48, 52, 51, 39, 46, 42, 49, 37, 47, 33, 41, 59, 95, 65, 93, 85, 33, 87, 123, 86, 87, 84, 52, 4, 15, 104, 42, 96, 0, 27, 3, 7, 17, 96, 124, 102, 125, 52, 26, 53, 44, 54, 60, 44, 85, 124, 125, 114, 18, 30, 21, 118, 52, 122, 1, 235, 233, 228, 236, 241, 225, 237, 224, 231, 131, 157, 129, 156, 215, 251, 209, 219, 217, 212, 220, 180, 236, 249, 241, 247, 240, 228, 145, 249, 224, 250, 240, 216, 167, 168, 221, 207, 205, 192, 200, 221, 205, 193, 204, 195, 141, 164, 165, 220, 201, 215, 212, 190, 222, 208, 209, 205, 199, 209, 211, 218, 210, 199, 159, 202, 164, 186, 173, 171, 189, 204, 175, 187, 195, 175, 182, 168, 162, 182, 201, 218, 175, 185, 187, 178, 186, 163, 179, 179, 190, 181, 165, 183, 181, 184, 176, 192, 152, 141, 133, 139, 140, 152, 237, 141, 148, 142, 132, 148, 235, 228, 147, 147, 158, 143, 134, 144, 158, 145, 152, 216, 243, 240, 151, 132, 152, 153, 245, 107, 103, 100, 118, 120, 102, 105, 122, 113, 41, 0, 110, 116, 99, 97, 119, 26, 121, 97, 25, 113, 104, 114, 120, 96, 31, 16, 103, 127, 114, 99, 106, 68, 74, 69, 76, 88, 70, 73, 90, 77, 113, 97, 98, 106, 98, 62, 37, 127, 118, 104, 109, 103, 63, 109, 104, 119, 97, 105, 63, 66, 101, 109, 47, 74, 24, 0, 6, 25, 79, 31, 14, 10, 6, 13, 0, 21, 92, 43, 23, 64, 91, 11, 28, 18, 26, 31, 9, 82, 89, 80, 23, 4, 24, 25, 85, 118, 56, 43, 33, 43, 34, 45, 115, 108, 127, 52, 32, 36, 43, 33, 123, 122, 44, 48, 60, 44, 58, 124, 15, 29, 4, 30, 4, 27, 119, 104, 104, 138, 158, 152, 146, 240, 220, 196, 194, 213, 255, 211, 138, 213, 196, 204, 192, 215, 218, 203, 157, 205, 220, 212, 216, 223, 210, 195, 194, 213, 223, 209, 216, 235, 216, 205, 197, 203, 204, 216, 173, 198, 202, 211, 213, 207, 201, 199, 209, 186, 212, 207, 215, 219, 205, 188, 219, 192, 220, 221, 177, 190, 157, 180, 181, 185, 174, 164, 172, 173, 187, 204, 162, 181, 173, 165, 179, 198, 161, 182, 170, 183, 219, 185, 181, 178, 160, 168, 188, 176, 191, 181, 162, 252, 215, 212, 160, 132, 130, 135, 135, 238, 142, 128, 129, 200, 227, 224, 146, 131, 139, 129, 134, 142, 251, 151, 142, 144, 154, 142, 253, 148, 129, 159, 156, 246, 150, 152, 153, 117, 125, 97, 108, 121, 124, 38, 4, 2, 108, 114, 101, 99, 117, 4, 103, 99, 27, 119, 110, 112, 122, 110, 79, 87, 64, 69, 93, 66, 120, 70, 84, 105, 103, 109, 41, 127, 122, 105, 127, 123, 35, 102, 96, 111, 107, 97, 97, 32, 59, 75, 92, 82, 90, 95, 73, 50, 34, 48, 87, 68, 88, 89, 53, 14, 30, 9, 5, 33, 29, 13, 14, 14, 6, 64, 2, 9, 9, 10, 0, 25, 15, 17, 22, 16, 95, 8, 24, 1, 7, 80, 23, 23, 30, 24, 16, 46, 101, 104 };
            // Unmasks in place by XORing each byte with its own position and with 170. XOR undoes
            // itself, so a byte stored as plain ^ i ^ 170 comes back as plain. For example, at
            // position 5 a plain byte 100 is stored as 100 ^ 5 ^ 170 = 203, and the loop turns 203
            // back into 203 ^ 5 ^ 170 = 100.
            for (int index = 0; index < EncodedBytes.Length; index++)
            {
                // Past position 255 the index no longer fits in a byte, but the cast keeps only
                // the low 8 bits. For example, position 300 masks with 300 & 255 = 44. Running
                // this loop a second time would mask the block again, so it must run exactly once,
                // and the static constructor ensures that.
                EncodedBytes[index] = (byte)(EncodedBytes[index] ^ index ^ 170);
            }
        }
    }
}
