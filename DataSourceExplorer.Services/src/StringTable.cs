using System.Runtime.CompilerServices;

namespace App.Resources;

/// <summary>
/// Stand-in for the product's hidden string table, which this repository does not hold. Each
/// accessor the connectors call returns a placeholder made from its own name and number, so every
/// value stays distinct (even ignoring case); none of the hidden text is reproduced.
/// </summary>
internal static class StringTable
{
    private static string Placeholder(int number, [CallerMemberName] string name = "") => name + "#" + number;

    public static string GetText2() => Placeholder(2);
    public static string GetText9() => Placeholder(9);
    public static string GetText10() => Placeholder(10);
    public static string GetText11() => Placeholder(11);
    public static string GetText12() => Placeholder(12);
    public static string GetText13() => Placeholder(13);
    public static string GetText14() => Placeholder(14);
    public static string GetText15() => Placeholder(15);
    public static string GetText16() => Placeholder(16);
    public static string GetText17() => Placeholder(17);
    public static string GetText18() => Placeholder(18);
    public static string GetText19() => Placeholder(19);
    public static string GetText20() => Placeholder(20);
    public static string GetText21() => Placeholder(21);
    public static string GetText22() => Placeholder(22);
    public static string GetText23() => Placeholder(23);
    public static string GetText24() => Placeholder(24);
    public static string GetText87() => Placeholder(87);
    public static string GetText148() => Placeholder(148);
    public static string GetText152() => Placeholder(152);
    public static string GetText153() => Placeholder(153);
    public static string GetText154() => Placeholder(154);
    public static string GetText155() => Placeholder(155);
    public static string GetText156() => Placeholder(156);
    public static string GetText157() => Placeholder(157);
    public static string GetText158() => Placeholder(158);
    public static string GetText162() => Placeholder(162);
}
