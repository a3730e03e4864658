/*
 * Enumerates tap outcomes and the playing, cleared or failed states of a run.
 */
namespace DiamondArrow
{
    public enum TapResult { Ignored, Blocked, Removed, Smashed }
    public enum RunStatus { Playing, Cleared, FailedHearts, FailedTime }
}
