/*
 * Ways a transition can cover the screen: eyelids, black, or both.
 */
namespace WelteNia.Transition;

[SourceNotice(SourceNotice.Short)]
internal enum VeilMode
{
    Eyelids = 0,
    Black = 1,
    EyelidsAndBlack = 2,
}
