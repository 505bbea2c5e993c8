/*
 * Flips this mesh's texture horizontally once at start by replacing each UV's u with 1 - u.
 */
using UnityEngine;

public class SphereMirror : MonoBehaviour {
	// Use this for initialization
	void Start () {
		Vector2[] flipedUVs = transform.GetComponent<MeshFilter>().mesh.uv;

		for (int i = 0; i < flipedUVs.Length; ++i)
		{
			flipedUVs[i] = new Vector2(1 - flipedUVs[i].x, flipedUVs[i].y);

		}

		// Writing the array back is required, because uv hands out a copy.
		transform.GetComponent<MeshFilter>().mesh.uv = flipedUVs;
	}

	// Update is called once per frame
	void Update () {

	}
}
