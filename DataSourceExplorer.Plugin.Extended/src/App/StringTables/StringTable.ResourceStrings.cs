/*
 * Returns strings held in a shared Cache array by number, through one public static accessor for
 * each index from 1149 to 1245. Each accessor reads its own Cache slot and calls DecodeAndCache
 * with that same index and two more numbers only when the slot is null. Once a slot holds a
 * non-null string, the null-coalescing operator returns it with no further call. Across the
 * accessors, each call's second argument equals the previous call's second plus third argument, so
 * the pairs chain end to end from 21458 up to 23304.
 */
namespace App.StringTables
{
    internal partial class StringTable
    {
        /// <summary>
        /// The chain starts here: 21458 plus 35 gives 21493, which is the second argument of
        /// ResourceString1150. If this pair changes, the sums for the accessors below no longer
        /// match their second arguments.
        /// </summary>
        public static string ResourceString1149()
        {
            // The Cache index, the first argument to DecodeAndCache and the number in the method
            // name are all 1149. Every accessor in this class keeps these three equal, and a new
            // accessor should follow the same rule.
            return Cache[1149] ?? DecodeAndCache(1149, 21458, 35);
        }

        public static string ResourceString1150()
        {
            // Step two of the chain: 21493 plus 30 gives 21523, the next accessor's second
            // argument.
            return Cache[1150] ?? DecodeAndCache(1150, 21493, 30);
        }

        public static string ResourceString1151()
        {
            return Cache[1151] ?? DecodeAndCache(1151, 21523, 18);
        }

        public static string ResourceString1152()
        {
            return Cache[1152] ?? DecodeAndCache(1152, 21541, 9);
        }

        public static string ResourceString1153()
        {
            return Cache[1153] ?? DecodeAndCache(1153, 21550, 22);
        }

        public static string ResourceString1154()
        {
            // The third argument here is 75, so the next call starts at 21572 plus 75, which is
            // 21647.
            return Cache[1154] ?? DecodeAndCache(1154, 21572, 75);
        }

        public static string ResourceString1155()
        {
            return Cache[1155] ?? DecodeAndCache(1155, 21647, 19);
        }

        public static string ResourceString1156()
        {
            return Cache[1156] ?? DecodeAndCache(1156, 21666, 31);
        }

        public static string ResourceString1157()
        {
            // Short steps follow: 21697 plus 3 gives 21700 for ResourceString1158, and 21700 plus
            // 4 gives 21704 for ResourceString1159.
            return Cache[1157] ?? DecodeAndCache(1157, 21697, 3);
        }

        public static string ResourceString1158()
        {
            return Cache[1158] ?? DecodeAndCache(1158, 21700, 4);
        }

        public static string ResourceString1159()
        {
            return Cache[1159] ?? DecodeAndCache(1159, 21704, 53);
        }

        public static string ResourceString1160()
        {
            return Cache[1160] ?? DecodeAndCache(1160, 21757, 23);
        }

        public static string ResourceString1161()
        {
            return Cache[1161] ?? DecodeAndCache(1161, 21780, 23);
        }

        public static string ResourceString1162()
        {
            return Cache[1162] ?? DecodeAndCache(1162, 21803, 14);
        }

        public static string ResourceString1163()
        {
            return Cache[1163] ?? DecodeAndCache(1163, 21817, 8);
        }

        public static string ResourceString1164()
        {
            // This call has a third argument of 1, the smallest in this class, so the next second
            // argument is only one higher: 21825 plus 1 gives 21826.
            return Cache[1164] ?? DecodeAndCache(1164, 21825, 1);
        }

        public static string ResourceString1165()
        {
            // This call has a third argument of 151, the largest in this class, so the next second
            // argument jumps from 21826 to 21977.
            return Cache[1165] ?? DecodeAndCache(1165, 21826, 151);
        }

        public static string ResourceString1166()
        {
            return Cache[1166] ?? DecodeAndCache(1166, 21977, 7);
        }

        public static string ResourceString1167()
        {
            return Cache[1167] ?? DecodeAndCache(1167, 21984, 6);
        }

        public static string ResourceString1168()
        {
            return Cache[1168] ?? DecodeAndCache(1168, 21990, 12);
        }

        public static string ResourceString1169()
        {
            return Cache[1169] ?? DecodeAndCache(1169, 22002, 16);
        }

        public static string ResourceString1170()
        {
            // This is the other call with a third argument of 1: 22018 plus 1 gives 22019 for
            // ResourceString1171.
            return Cache[1170] ?? DecodeAndCache(1170, 22018, 1);
        }

        public static string ResourceString1171()
        {
            return Cache[1171] ?? DecodeAndCache(1171, 22019, 9);
        }

        public static string ResourceString1172()
        {
            return Cache[1172] ?? DecodeAndCache(1172, 22028, 7);
        }

        public static string ResourceString1173()
        {
            return Cache[1173] ?? DecodeAndCache(1173, 22035, 10);
        }

        public static string ResourceString1174()
        {
            return Cache[1174] ?? DecodeAndCache(1174, 22045, 11);
        }

        public static string ResourceString1175()
        {
            return Cache[1175] ?? DecodeAndCache(1175, 22056, 12);
        }

        public static string ResourceString1176()
        {
            return Cache[1176] ?? DecodeAndCache(1176, 22068, 11);
        }

        public static string ResourceString1177()
        {
            return Cache[1177] ?? DecodeAndCache(1177, 22079, 9);
        }

        public static string ResourceString1178()
        {
            return Cache[1178] ?? DecodeAndCache(1178, 22088, 14);
        }

        public static string ResourceString1179()
        {
            return Cache[1179] ?? DecodeAndCache(1179, 22102, 7);
        }

        public static string ResourceString1180()
        {
            return Cache[1180] ?? DecodeAndCache(1180, 22109, 10);
        }

        public static string ResourceString1181()
        {
            return Cache[1181] ?? DecodeAndCache(1181, 22119, 20);
        }

        public static string ResourceString1182()
        {
            // ResourceString1182, ResourceString1184 and ResourceString1236 all pass 67 as the
            // third argument. Their second arguments differ (22139, 22225 and 22912), so no two of
            // these calls share a starting number.
            return Cache[1182] ?? DecodeAndCache(1182, 22139, 67);
        }

        public static string ResourceString1183()
        {
            return Cache[1183] ?? DecodeAndCache(1183, 22206, 19);
        }

        public static string ResourceString1184()
        {
            return Cache[1184] ?? DecodeAndCache(1184, 22225, 67);
        }

        public static string ResourceString1185()
        {
            return Cache[1185] ?? DecodeAndCache(1185, 22292, 74);
        }

        public static string ResourceString1186()
        {
            return Cache[1186] ?? DecodeAndCache(1186, 22366, 14);
        }

        public static string ResourceString1187()
        {
            return Cache[1187] ?? DecodeAndCache(1187, 22380, 7);
        }

        public static string ResourceString1188()
        {
            return Cache[1188] ?? DecodeAndCache(1188, 22387, 11);
        }

        public static string ResourceString1189()
        {
            // Two steps of 3 in a row: 22398 plus 3 gives 22401 for ResourceString1190, and 22401
            // plus 3 gives 22404 for ResourceString1191.
            return Cache[1189] ?? DecodeAndCache(1189, 22398, 3);
        }

        public static string ResourceString1190()
        {
            return Cache[1190] ?? DecodeAndCache(1190, 22401, 3);
        }

        public static string ResourceString1191()
        {
            return Cache[1191] ?? DecodeAndCache(1191, 22404, 12);
        }

        public static string ResourceString1192()
        {
            return Cache[1192] ?? DecodeAndCache(1192, 22416, 9);
        }

        public static string ResourceString1193()
        {
            // 22425 plus 32 gives 22457, the second argument of ResourceString1194.
            return Cache[1193] ?? DecodeAndCache(1193, 22425, 32);
        }

        public static string ResourceString1194()
        {
            return Cache[1194] ?? DecodeAndCache(1194, 22457, 11);
        }

        public static string ResourceString1195()
        {
            return Cache[1195] ?? DecodeAndCache(1195, 22468, 10);
        }

        public static string ResourceString1196()
        {
            return Cache[1196] ?? DecodeAndCache(1196, 22478, 27);
        }

        public static string ResourceString1197()
        {
            return Cache[1197] ?? DecodeAndCache(1197, 22505, 7);
        }

        public static string ResourceString1198()
        {
            return Cache[1198] ?? DecodeAndCache(1198, 22512, 10);
        }

        public static string ResourceString1199()
        {
            return Cache[1199] ?? DecodeAndCache(1199, 22522, 5);
        }

        public static string ResourceString1200()
        {
            return Cache[1200] ?? DecodeAndCache(1200, 22527, 6);
        }

        public static string ResourceString1201()
        {
            return Cache[1201] ?? DecodeAndCache(1201, 22533, 8);
        }

        public static string ResourceString1202()
        {
            return Cache[1202] ?? DecodeAndCache(1202, 22541, 10);
        }

        public static string ResourceString1203()
        {
            // Three calls in a row pass a third argument of 8, so their second arguments climb
            // evenly: 22551, 22559, 22567, then 22575 for ResourceString1206.
            return Cache[1203] ?? DecodeAndCache(1203, 22551, 8);
        }

        public static string ResourceString1204()
        {
            return Cache[1204] ?? DecodeAndCache(1204, 22559, 8);
        }

        public static string ResourceString1205()
        {
            return Cache[1205] ?? DecodeAndCache(1205, 22567, 8);
        }

        public static string ResourceString1206()
        {
            return Cache[1206] ?? DecodeAndCache(1206, 22575, 9);
        }

        public static string ResourceString1207()
        {
            return Cache[1207] ?? DecodeAndCache(1207, 22584, 12);
        }

        public static string ResourceString1208()
        {
            return Cache[1208] ?? DecodeAndCache(1208, 22596, 12);
        }

        public static string ResourceString1209()
        {
            return Cache[1209] ?? DecodeAndCache(1209, 22608, 15);
        }

        public static string ResourceString1210()
        {
            return Cache[1210] ?? DecodeAndCache(1210, 22623, 11);
        }

        public static string ResourceString1211()
        {
            // ResourceString1211 and ResourceString1212 both pass 16: 22634 plus 16 gives 22650,
            // and 22650 plus 16 gives 22666.
            return Cache[1211] ?? DecodeAndCache(1211, 22634, 16);
        }

        public static string ResourceString1212()
        {
            return Cache[1212] ?? DecodeAndCache(1212, 22650, 16);
        }

        public static string ResourceString1213()
        {
            return Cache[1213] ?? DecodeAndCache(1213, 22666, 12);
        }

        public static string ResourceString1214()
        {
            return Cache[1214] ?? DecodeAndCache(1214, 22678, 7);
        }

        public static string ResourceString1215()
        {
            return Cache[1215] ?? DecodeAndCache(1215, 22685, 8);
        }

        public static string ResourceString1216()
        {
            return Cache[1216] ?? DecodeAndCache(1216, 22693, 12);
        }

        public static string ResourceString1217()
        {
            return Cache[1217] ?? DecodeAndCache(1217, 22705, 6);
        }

        public static string ResourceString1218()
        {
            return Cache[1218] ?? DecodeAndCache(1218, 22711, 10);
        }

        public static string ResourceString1219()
        {
            return Cache[1219] ?? DecodeAndCache(1219, 22721, 7);
        }

        public static string ResourceString1220()
        {
            return Cache[1220] ?? DecodeAndCache(1220, 22728, 11);
        }

        public static string ResourceString1221()
        {
            return Cache[1221] ?? DecodeAndCache(1221, 22739, 10);
        }

        public static string ResourceString1222()
        {
            return Cache[1222] ?? DecodeAndCache(1222, 22749, 12);
        }

        public static string ResourceString1223()
        {
            return Cache[1223] ?? DecodeAndCache(1223, 22761, 7);
        }

        public static string ResourceString1224()
        {
            return Cache[1224] ?? DecodeAndCache(1224, 22768, 9);
        }

        public static string ResourceString1225()
        {
            return Cache[1225] ?? DecodeAndCache(1225, 22777, 5);
        }

        public static string ResourceString1226()
        {
            // 22782 plus 29 gives 22811, the second argument of ResourceString1227.
            return Cache[1226] ?? DecodeAndCache(1226, 22782, 29);
        }

        public static string ResourceString1227()
        {
            return Cache[1227] ?? DecodeAndCache(1227, 22811, 21);
        }

        public static string ResourceString1228()
        {
            return Cache[1228] ?? DecodeAndCache(1228, 22832, 7);
        }

        public static string ResourceString1229()
        {
            return Cache[1229] ?? DecodeAndCache(1229, 22839, 9);
        }

        public static string ResourceString1230()
        {
            return Cache[1230] ?? DecodeAndCache(1230, 22848, 11);
        }

        public static string ResourceString1231()
        {
            return Cache[1231] ?? DecodeAndCache(1231, 22859, 11);
        }

        public static string ResourceString1232()
        {
            return Cache[1232] ?? DecodeAndCache(1232, 22870, 10);
        }

        public static string ResourceString1233()
        {
            return Cache[1233] ?? DecodeAndCache(1233, 22880, 15);
        }

        public static string ResourceString1234()
        {
            return Cache[1234] ?? DecodeAndCache(1234, 22895, 7);
        }

        public static string ResourceString1235()
        {
            return Cache[1235] ?? DecodeAndCache(1235, 22902, 10);
        }

        public static string ResourceString1236()
        {
            // 22912 plus 67 gives 22979 for ResourceString1237, and 22979 plus 33 gives 23012 for
            // ResourceString1238.
            return Cache[1236] ?? DecodeAndCache(1236, 22912, 67);
        }

        public static string ResourceString1237()
        {
            return Cache[1237] ?? DecodeAndCache(1237, 22979, 33);
        }

        public static string ResourceString1238()
        {
            return Cache[1238] ?? DecodeAndCache(1238, 23012, 50);
        }

        public static string ResourceString1239()
        {
            return Cache[1239] ?? DecodeAndCache(1239, 23062, 10);
        }

        public static string ResourceString1240()
        {
            return Cache[1240] ?? DecodeAndCache(1240, 23072, 8);
        }

        public static string ResourceString1241()
        {
            // 23080 plus 41 gives 23121, where ResourceString1242 starts.
            return Cache[1241] ?? DecodeAndCache(1241, 23080, 41);
        }

        public static string ResourceString1242()
        {
            // A third argument of 112 moves the next second argument from 23121 to 23233.
            return Cache[1242] ?? DecodeAndCache(1242, 23121, 112);
        }

        public static string ResourceString1243()
        {
            // 23233 plus 24 gives 23257 for ResourceString1244, and 23257 plus 23 gives 23280 for
            // the last accessor.
            return Cache[1243] ?? DecodeAndCache(1243, 23233, 24);
        }

        public static string ResourceString1244()
        {
            return Cache[1244] ?? DecodeAndCache(1244, 23257, 23);
        }

        /// <summary>
        /// This is the end of the chain in this class: 23280 plus 24 gives 23304. An accessor added
        /// after this one, keeping the pattern, would take index 1246 and start its second argument
        /// at 23304.
        /// </summary>
        public static string ResourceString1245()
        {
            // When the Cache slot is null, every call to this accessor calls DecodeAndCache again.
            // The cached value is used only once slot 1245 holds a non-null string.
            return Cache[1245] ?? DecodeAndCache(1245, 23280, 24);
        }
    }
}
