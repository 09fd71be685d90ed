/*
 * Extension helpers that project vectors onto the horizontal x–z plane.
 */
using UnityEngine;

namespace BranoVo;

static class VecExt
{
	public static Vector3 Flat(this Vector3 v)=>new(v.x,0,v.z);
	/// <summary>
	/// Puts a 2D point's y into world z, at height zero.
	/// </summary>
	public static Vector3 X0Y(this Vector2 v)=>new(v.x,0,v.y);
}
