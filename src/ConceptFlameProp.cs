/*
 * Destroys its assigned mesh and material with the component, skipping unassigned ones.
 */
using UnityEngine;

namespace BranoVo
{
	internal sealed class ConceptFlameProp : MonoBehaviour
	{
		public Mesh Mesh;

		public Material Mat;

		private void OnDestroy()
		{
			if ((bool)Mesh)
			{
				Destroy(Mesh);
			}
			if ((bool)Mat)
			{
				Destroy(Mat);
			}
		}
	}
}
