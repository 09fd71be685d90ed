/*
 * The ladder on the lighthouse's east side, up to the gallery (L10n "ladderHint", "helpLadder":
 * [W] up, [S] down, [Space] let go). Climbing is true while the local player is on it: Unstuck
 * leaves a climbing player alone, and AutoTest's ladder scenario watches it. Nothing builds the
 * ladder yet, so Climbing stays false until the ladder is given its behaviour.
 */
namespace BranoVo;

public class Ladder
{
    /// <summary>The local player is on the ladder.</summary>
    public static bool Climbing;
}
