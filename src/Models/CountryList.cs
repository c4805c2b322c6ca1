/*
 * Builds a fixed list of RegionInfo objects once, from numeric culture identifiers, and serves it
 * as the set of selectable countries. The name properties turn that list into freshly sorted
 * string lists. GetRegionInfo maps any of those strings, or a region code, back to a RegionInfo by
 * trying one field after another. GetRegionName, GetNativeName and GetRegionDisplayName are thin
 * wrappers over that lookup, and GetRegionListName decides the string used both by
 * CountryListNames and by the lookup's last step.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PTM2.Models
{
    public static class CountryList
    {
        /// <summary>
        /// Filled once by the static constructor and never reassigned. Countries hands out this
        /// same instance, so any change a caller makes to it is seen by every later lookup and name
        /// list.
        /// </summary>
        private static readonly List<RegionInfo> countries;

        /// <summary>
        /// Runs once, before the first use of any member. RegionInfo(int) throws for an identifier
        /// the runtime cannot map to a specific region, and an exception here becomes a type
        /// initialization failure that makes every member of the class fail for the rest of the
        /// process.
        /// </summary>
        static CountryList()
        {
            // The capacity only presizes the list. Entries are in ascending identifier order, not
            // by name, which is why each name property sorts its own output.
            countries = new List<RegionInfo>(136)
            {
                new RegionInfo(1025),
                new RegionInfo(1026),
                new RegionInfo(1027),
                new RegionInfo(1028),
                new RegionInfo(1029),
                new RegionInfo(1030),
                new RegionInfo(1031),
                new RegionInfo(1032),
                new RegionInfo(1033),
                new RegionInfo(1035),
                new RegionInfo(1036),
                new RegionInfo(1037),
                new RegionInfo(1038),
                new RegionInfo(1039),
                new RegionInfo(1040),
                new RegionInfo(1041),
                new RegionInfo(1042),
                new RegionInfo(1043),
                new RegionInfo(1044),
                new RegionInfo(1045),
                new RegionInfo(1046),
                new RegionInfo(1047),
                new RegionInfo(1048),
                new RegionInfo(1049),
                new RegionInfo(1050),
                new RegionInfo(1051),
                new RegionInfo(1052),
                new RegionInfo(1053),
                new RegionInfo(1054),
                new RegionInfo(1055),
                new RegionInfo(1056),
                new RegionInfo(1057),
                new RegionInfo(1058),
                new RegionInfo(1059),
                new RegionInfo(1060),
                new RegionInfo(1061),
                new RegionInfo(1062),
                new RegionInfo(1063),
                new RegionInfo(1064),
                new RegionInfo(1065),
                new RegionInfo(1066),
                new RegionInfo(1067),
                new RegionInfo(1068),
                new RegionInfo(1071),
                new RegionInfo(1072),
                new RegionInfo(1079),
                new RegionInfo(1080),
                new RegionInfo(1081),
                new RegionInfo(1082),
                new RegionInfo(1086),
                new RegionInfo(1087),
                new RegionInfo(1088),
                new RegionInfo(1089),
                new RegionInfo(1090),
                new RegionInfo(1091),
                new RegionInfo(1104),
                new RegionInfo(1105),
                new RegionInfo(1106),
                new RegionInfo(1107),
                new RegionInfo(1108),
                new RegionInfo(1109),
                new RegionInfo(1115),
                new RegionInfo(1118),
                new RegionInfo(1121),
                new RegionInfo(1123),
                new RegionInfo(1124),
                new RegionInfo(1128),
                new RegionInfo(1134),
                new RegionInfo(1135),
                new RegionInfo(1143),
                new RegionInfo(1159),
                new RegionInfo(2049),
                new RegionInfo(2058),
                new RegionInfo(2060),
                new RegionInfo(2070),
                new RegionInfo(2072),
                new RegionInfo(2098),
                new RegionInfo(2108),
                new RegionInfo(2110),
                new RegionInfo(2117),
                new RegionInfo(2163),
                new RegionInfo(3073),
                new RegionInfo(3076),
                new RegionInfo(3079),
                new RegionInfo(3081),
                new RegionInfo(3084),
                new RegionInfo(4097),
                new RegionInfo(4100),
                new RegionInfo(4106),
                new RegionInfo(4122),
                new RegionInfo(5121),
                new RegionInfo(5124),
                new RegionInfo(5127),
                new RegionInfo(5129),
                new RegionInfo(5130),
                new RegionInfo(6145),
                new RegionInfo(6154),
                new RegionInfo(6156),
                new RegionInfo(7169),
                new RegionInfo(7178),
                new RegionInfo(8193),
                new RegionInfo(8201),
                new RegionInfo(8202),
                new RegionInfo(8204),
                new RegionInfo(9217),
                new RegionInfo(9226),
                new RegionInfo(9228),
                new RegionInfo(9242),
                new RegionInfo(10241),
                new RegionInfo(10249),
                new RegionInfo(10250),
                new RegionInfo(10252),
                new RegionInfo(11265),
                new RegionInfo(11273),
                new RegionInfo(11274),
                new RegionInfo(11276),
                new RegionInfo(11290),
                new RegionInfo(12289),
                new RegionInfo(12297),
                new RegionInfo(12298),
                new RegionInfo(12300),
                new RegionInfo(13313),
                new RegionInfo(13322),
                new RegionInfo(13324),
                new RegionInfo(14337),
                new RegionInfo(14346),
                new RegionInfo(15361),
                new RegionInfo(15370),
                new RegionInfo(15372),
                new RegionInfo(16385),
                new RegionInfo(16394),
                new RegionInfo(17418),
                new RegionInfo(18442),
                new RegionInfo(19466),
                new RegionInfo(20490),
                new RegionInfo(23562)
            };
        }

        /// <summary>
        /// The current culture's region; a culture with no specific region (neutral or invariant)
        /// gives one that is not in Countries.
        /// </summary>
        public static RegionInfo DefaultCountry
        {
            get { return RegionInfo.CurrentRegion; }
        }

        /// <summary>
        /// Returns the backing list itself, not a copy.
        /// </summary>
        public static List<RegionInfo> Countries { get { return countries; } }

        public static List<string> CountryNativeNames
        {
            get
            {
                // Each call builds a new list and sorts it with the default culture-sensitive
                // string comparer, so the order can change with the current culture.
                return Countries.Select(x => x.NativeName).OrderBy(x => x).ToList();
            }
        }

        public static List<string> CountryEnglishNames
        {
            get
            {
                return Countries.Select(x => x.EnglishName).OrderBy(x => x).ToList();
            }
        }

        public static List<string> CountryDisplayNames
        {
            get
            {
                // DisplayName depends on the runtime's localization, so the same region can yield
                // different strings, and a different order, on differently configured devices.
                return Countries.Select(x => x.DisplayName).OrderBy(x => x).ToList();
            }
        }

        public static List<string> CountryListNames
        {
            get
            {
                // Goes through GetRegionListName, so these strings are exactly the ones the last
                // step of GetRegionInfo matches against, and changing that method changes both
                // together.
                return Countries.Select(x => GetRegionListName(x)).OrderBy(x => x).ToList();
            }
        }

        /// <summary>
        /// Searches the whole list by Name first, then by two-letter ISO code, then by English,
        /// native, display and list names. It returns the first region found by the earliest step
        /// that matches anything, and null when nothing matches, including for null input. The
        /// first two steps use string.Compare with ignoreCase false, so they are case-sensitive and
        /// culture-aware, while the name steps use exact equality. A lower-case code such as "us"
        /// therefore fails both code steps and matches only if some name equals it exactly.
        /// </summary>
        public static RegionInfo GetRegionInfo(string nameOrId)
        {
            return Countries.Find(x => string.Compare(x.Name, nameOrId, false) == 0)
               ?? Countries.Find(x => string.Compare(x.TwoLetterISORegionName, nameOrId, false) == 0)
               ?? Countries.Find(x => x.EnglishName == nameOrId)
               ?? Countries.Find(x => x.NativeName == nameOrId)
               ?? Countries.Find(x => x.DisplayName == nameOrId)
               ?? Countries.Find(x => GetRegionListName(x) == nameOrId);
        }

        public static string GetRegionName(string nameOrId)
        {
            RegionInfo region = GetRegionInfo(nameOrId);
            // Null when no region matches. Otherwise an English or native name passed in comes
            // back in the region's Name form.
            return region?.Name;
        }

        public static string GetNativeName(string regionName)
        {
            RegionInfo region = GetRegionInfo(regionName);
            // Accepts anything GetRegionInfo accepts, not only region names, and returns null on
            // no match.
            return region?.NativeName;
        }

        public static string GetRegionDisplayName(string regionName)
        {
            RegionInfo region = GetRegionInfo(regionName);
            return region?.DisplayName;
        }

        public static string GetRegionListName(RegionInfo region)
        {
            // A null region gives an empty string rather than null, so the sorted list and the
            // equality test in GetRegionInfo never see a null name.
            return region?.EnglishName ?? "";
        }
    }
}
