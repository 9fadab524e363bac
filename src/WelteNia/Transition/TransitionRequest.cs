/*
 * Plain data for one screen transition: veil mode, close, open and hold times, movement and camera
 * locks, callbacks, an optional readiness check with a deadline, and a key.
 */
namespace WelteNia.Transition;

[SourceNotice(SourceNotice.Short)]
internal struct TransitionRequest
{
    public VeilMode Mechanism;
    public float CloseSeconds;
    public float OpenSeconds;
    public float HoldSeconds;
    public bool LockMovement;
    public bool LockCamera;
    public System.Action? DuringBlack;
    public System.Action? OnMidHold;
    public System.Action? OnDone;
    public System.Func<bool>? WaitUntilReady;
    public float WaitDeadlineSeconds;
    public System.Action? WhileWaiting;
    public System.Func<bool>? KeepClosedAfter;
    public string? Key;
}
