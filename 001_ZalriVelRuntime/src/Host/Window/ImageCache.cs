using System;
using System.Collections.Generic;
using ZalriVel.Runtime.Assets.Textures;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>
/// GPU textures drawn in the window, keyed by the app's own name for them.
/// Decoding is deferred to the first request for a key.
/// </summary>
internal sealed class ImageCache
{
	private readonly Dictionary<string, Entry> _entries = new();
	/// <summary>
	/// Keys that failed to load. They keep returning zeros until Clear.
	/// </summary>
	private readonly HashSet<string> _failed = new();

	private readonly record struct Entry(uint Tex, int W, int H);

	/// <summary>
	/// Resolves a cache key to a GL texture. When the texture is missing, the loader is run
	/// and its bytes decoded. A failed load is remembered so the file is not re-read
	/// every frame. Textures must be released by calling <see cref="Clear"/> when the runtime stops.
	/// </summary>
	public (uint id, int w, int h) Get(string key, Func<byte[]> load)
	{
		if (_entries.TryGetValue(key, out Entry e)) return (e.Tex, e.W, e.H);
		// (0, 0, 0) stands for every failure, since GL never names a texture 0.
		if (_failed.Contains(key)) return (0, 0, 0);
		// Any exception, including one from the loader, marks the key as failed.
		try
		{
			// A null result from the loader counts as a failed load.
			byte[] bytes = load() ?? throw new System.IO.FileNotFoundException(key);
			// Forces four channels so the upload always receives RGBA bytes.
			StbImageSharp.ImageResult img = StbImageSharp.ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			uint tex = HostWindow.UploadTexture(img.Data, img.Width, img.Height);
			if (tex == 0) throw new InvalidOperationException("upload failed");
			_entries[key] = new Entry(tex, img.Width, img.Height);
			return (tex, img.Width, img.Height);
		}
		catch { _failed.Add(key); return (0, 0, 0); }
	}

	/// <summary>
	/// Deletes every cached texture and forgets failed loads.
	/// </summary>
	public void Clear()
	{
		Silk.NET.OpenGL.GL gl = ZalriVel.Runtime.Hle.GpuGlAccess.Gl;
		// Without a GL context the names are not deleted, but they are still forgotten.
		if (gl != null) foreach (Entry e in _entries.Values) gl.DeleteTexture(e.Tex);
		_entries.Clear();
		_failed.Clear();
	}

	/// <summary>
	/// Uploads a seen texture's thumbnail on first use and stores the GL name on the texture.
	/// </summary>
	public static uint Seen(SeenTexture t)
	{
		Silk.NET.OpenGL.GL gl = ZalriVel.Runtime.Hle.GpuGlAccess.Gl;
		// Returns 0 and leaves GlTex unset, so a later call can upload once GL and a thumbnail
		// exist.
		if (gl == null || t.Thumb.Length == 0) return 0;
		// A nonzero GlTex means the texture was already uploaded, so GlTex itself acts as the
		// cache.
		if (t.GlTex != 0) return t.GlTex;
		t.GlTex = gl.GenTexture();
		gl.BindTexture(Silk.NET.OpenGL.TextureTarget.Texture2D, t.GlTex);
		// Nearest filtering keeps thumbnail pixels sharp when they are drawn larger.
		gl.TexParameter(Silk.NET.OpenGL.TextureTarget.Texture2D, Silk.NET.OpenGL.TextureParameterName.TextureMagFilter, (int)Silk.NET.OpenGL.GLEnum.Nearest);
		gl.TexParameter(Silk.NET.OpenGL.TextureTarget.Texture2D, Silk.NET.OpenGL.TextureParameterName.TextureMinFilter, (int)Silk.NET.OpenGL.GLEnum.Nearest);
		gl.TexParameter(Silk.NET.OpenGL.TextureTarget.Texture2D, Silk.NET.OpenGL.TextureParameterName.TextureWrapS, (int)Silk.NET.OpenGL.GLEnum.ClampToEdge);
		gl.TexParameter(Silk.NET.OpenGL.TextureTarget.Texture2D, Silk.NET.OpenGL.TextureParameterName.TextureWrapT, (int)Silk.NET.OpenGL.GLEnum.ClampToEdge);
		// Thumb must hold W * H * 4 RGBA bytes; for example, 64 by 32 needs 8192.
		gl.TexImage2D(Silk.NET.OpenGL.TextureTarget.Texture2D, 0, Silk.NET.OpenGL.InternalFormat.Rgba8,
			(uint)t.W, (uint)t.H, 0, Silk.NET.OpenGL.PixelFormat.Rgba, Silk.NET.OpenGL.PixelType.UnsignedByte, in t.Thumb[0]);
		// Unbinds so later GL calls cannot change this texture by accident.
		gl.BindTexture(Silk.NET.OpenGL.TextureTarget.Texture2D, 0);
		return t.GlTex;
	}

	/// <summary>Deletes the GL textures the registry reports as orphaned.</summary>
	public static void ReleaseOrphans()
	{
		Silk.NET.OpenGL.GL gl = ZalriVel.Runtime.Hle.GpuGlAccess.Gl;
		uint[] orphans = TextureRegistry.TakeOrphanTextures();
		if (gl == null || orphans.Length == 0) return;
		foreach (uint o in orphans) gl.DeleteTexture(o);
	}
}
