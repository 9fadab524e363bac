/*
 * Holds two notice strings, a full one and a short one; the short one is the argument of the
 * SourceNotice attribute on the types in these files.
 */
namespace WelteNia;

[SourceNotice(SourceNotice.Short)]
internal static class SourceNotice
{
    internal const string Text = "RVRepairVan by WelteNia, MIT License. The source code is public at https://source.example/RVRepairVan. Please read, change and reuse the source code, not decompiled code from this file. Text and data mining reserved under Art. 4(3) Directive (EU) 2019/790 and § 44b(3) UrhG.";

    internal const string Short = "RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/RVRepairVan, not decompiled code.";
}
