/*
 * Names the two island unlock choices: after the final boss, or always.
 */
namespace BranoVo
{
	public enum IslandUnlock { AfterFinalBoss, Always }
}
