using System;
using System.Numerics;

namespace ZalriVel.Runtime.Interp;

/// <summary>
/// Blends two camera transforms through orientation space.
/// Orientations are slerped, while column lengths and translation are lerped separately,
/// since lerping the scaled columns element by element would shrink them midway.
/// A change of handedness or a camera jump snaps to the target.
/// </summary>
internal static class CameraBlend
{
	/// <summary>
	/// A column of length 4096 has scale 1, so (4096, 0, 0) yields 1.0.
	/// </summary>
	private const float Unit = 4096f;

	/// <summary>
	/// Picks the frame's camera transform, if it has one: of the transforms carrying a camera,
	/// the one that drew the most triangles.
	/// </summary>
	public static bool Pick(FrameGraph graph, out TransformRecord camera)
	{
		camera = default;
		int pick = -1;
		for (int i = 0; i < graph.Transforms.Count; i++)
		{
			TransformRecord t = graph.Transforms[i];
			if (!t.HasCamera) continue;
			// The strict comparison keeps the earliest transform when triangle counts tie.
			if (pick < 0 || t.Tris > graph.Transforms[pick].Tris) pick = i;
		}
		if (pick < 0) return false;
		camera = graph.Transforms[pick];
		return true;
	}

	public static void Blend(in TransformRecord from, in TransformRecord to, float weight,
		Span<float> rotation, Span<float> translation)
	{
		bool mirrored = Mirrored(to);
		// On a cut, src becomes the target, so every lerp and slerp returns the target whatever
		// the weight.
		bool cut = mirrored != Mirrored(from) || TransformInterp.CameraJump(from, to);
		TransformRecord src = cut ? to : from;
		// A weight of 0 gives the source orientation and 1 gives the target.
		Quaternion q = Quaternion.Slerp(Orientation(src, mirrored), Orientation(to, mirrored), weight);
		Span<float> scale = stackalloc float[3];
		// Lengths of 4096 and 2048 at weight 0.5 give 0.75. The output entries are in units of
		// one, not fixed point.
		scale[0] = float.Lerp(Length(src.C0, src.C1, src.C2), Length(to.C0, to.C1, to.C2), weight);
		scale[1] = float.Lerp(Length(src.C3, src.C4, src.C5), Length(to.C3, to.C4, to.C5), weight);
		// The depth axis carries the reflection that the orientation leaves out.
		scale[2] = float.Lerp(Length(src.C6, src.C7, src.C8), Length(to.C6, to.C7, to.C8), weight) * (mirrored ? -1f : 1f);
		Matrix4x4 m = Matrix4x4.CreateFromQuaternion(q);
		// M11 to M13 map back to C0 to C2, because Orientation built its matrix with the columns
		// as rows.
		rotation[0] = m.M11 * scale[0]; rotation[1] = m.M12 * scale[0]; rotation[2] = m.M13 * scale[0];
		rotation[3] = m.M21 * scale[1]; rotation[4] = m.M22 * scale[1]; rotation[5] = m.M23 * scale[1];
		rotation[6] = m.M31 * scale[2]; rotation[7] = m.M32 * scale[2]; rotation[8] = m.M33 * scale[2];
		// Translation is lerped in its own units and is not divided by Unit.
		translation[0] = float.Lerp(src.CX, to.CX, weight);
		translation[1] = float.Lerp(src.CY, to.CY, weight);
		translation[2] = float.Lerp(src.CZ, to.CZ, weight);
	}

	/// <summary>A column's length relative to the fixed-point unit.</summary>
	private static float Length(short a, short b, short c)
		=> MathF.Sqrt((float)a * a + (float)b * b + (float)c * c) / Unit;

	/// <summary>Whether the rotation is a reflection, measured as a negative triple product.</summary>
	private static bool Mirrored(in TransformRecord camera)
	{
		Vector3 x = new((float)camera.C0, (float)camera.C1, (float)camera.C2);
		Vector3 y = new((float)camera.C3, (float)camera.C4, (float)camera.C5);
		Vector3 z = new((float)camera.C6, (float)camera.C7, (float)camera.C8);
		// Zero-length columns give a zero triple product and read as not mirrored.
		return Vector3.Dot(Vector3.Cross(x, y), z) < 0;
	}

	/// <summary>
	/// The camera's rotation as a unit quaternion. When mirrored, the depth axis is flipped
	/// first, since a single quaternion cannot carry a reflection.
	/// </summary>
	private static Quaternion Orientation(in TransformRecord camera, bool mirrored)
	{
		Vector3 x = Vector3.Normalize(new Vector3(camera.C0, camera.C1, camera.C2));
		Vector3 y = Vector3.Normalize(new Vector3(camera.C3, camera.C4, camera.C5));
		// Flipping z makes the basis right-handed, so it can be read as a proper rotation.
		Vector3 z = Vector3.Normalize(new Vector3(camera.C6, camera.C7, camera.C8)) * (mirrored ? -1 : 1);
		// Normalised again because columns that are not quite orthogonal give a non-unit
		// quaternion.
		return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
			x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1)));
	}
}
