using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Threading;
using ImGuiNET;
using NativeFileDialogNET;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>
/// Native file dialogs whose results are handed back to the UI thread.
/// On Windows the dialog runs on a dedicated long-lived STA thread rather than the UI thread.
/// Every other platform asks on the UI thread.
/// Only one dialog is open at a time.
/// </summary>
internal static class ToolUi
{
	private static readonly BlockingCollection<Action> _requests = new();
	private static readonly ConcurrentQueue<Action> _results = new();
	private static Thread _thread;
	/// <summary>
	/// Volatile because the dialog thread clears this flag while the UI thread reads it.
	/// </summary>
	private static volatile bool _busy;

	public static bool DialogOpen => _busy;

	public static void PickFile(string filterName, string extensions, Action<string> picked, string directory = null)
		=> Show(picked, "file", delegate
			{
				using NativeFileDialog dialog = new NativeFileDialog()
					.SelectFile()
					.AddFilter(filterName, extensions);
				return dialog.Open(out string path, directory) == DialogResult.Okay ? path : null;
			});

	public static void PickFolder(Action<string> picked, string directory = null)
		=> Show(picked, "folder", delegate
			{
				using NativeFileDialog dialog = new NativeFileDialog().SelectFolder();
				return dialog.Open(out string path, directory) == DialogResult.Okay ? path : null;
			});

	public static void SaveFile(string filterName, string extension, string defaultName, Action<string> picked, string directory = null)
		=> Show(picked, "save", delegate
			{
				using NativeFileDialog dialog = new NativeFileDialog()
					.SaveFile()
					.AddFilter(filterName, extension);
				if (dialog.Open(out string path, directory, defaultName) != DialogResult.Okay || string.IsNullOrWhiteSpace(path))
					return null;
				// Adds the filter's extension when the typed name has none, so "save" with "png"
				// becomes "save.png".
				return System.IO.Path.HasExtension(path) ? path : path + "." + extension;
			});

	/// <summary>
	/// Opens a dialog unless one is already open, and queues a non-empty result for
	/// <paramref name="picked"/> on the UI thread.
	/// </summary>
	public static void Show(Action<string> picked, string kind, Func<string> open)
	{
		// A request made while a dialog is open is dropped, not queued.
		if (_busy) return;
		_busy = true;
		if (!OperatingSystem.IsWindows())
		{
			// Blocks the UI thread until the dialog closes. The result still reaches the caller
			// only through Pump.
			Run(picked, kind, open);
			return;
		}
		Start();
		// Start runs first so the consumer thread exists before the request is queued.
		_requests.Add(() => Run(picked, kind, open));
	}

	private static void Run(Action<string> picked, string kind, Func<string> open)
	{
		// The finally block clears _busy even when the dialog throws, so later dialogs can still
		// open.
		try
		{
			string path = open();
			// A null or empty path means the dialog was cancelled, and picked is not called.
			if (path is { Length: > 0 }) _results.Enqueue(() => picked(path));
		}
		// A dialog that fails to open is not worth interrupting anyone about.
		catch (Exception e) { Console.Error.WriteLine($"[tools] {kind} dialog failed: {e.Message}"); }
		finally { _busy = false; }
	}

	/// <summary>Hands any finished dialog back to the UI thread. Call once per frame.</summary>
	public static void Pump()
	{
		// Callbacks run on whichever thread calls Pump, which is what lets them touch UI state.
		while (_results.TryDequeue(out Action next))
		{
			try { next(); }
			// A cancelled dialog or a vanished folder should not take the UI thread with it.
			catch (Exception e) { Console.Error.WriteLine($"[tools] {"dialog"} result failed: {e.Message}"); }
		}
	}

	private static void Start()
	{
		if (_thread != null) return;
		// Created at most once. It waits on the collection for every later request and, being a
		// background thread, does not keep the process alive.
		_thread = new Thread(() =>
		{
			foreach (Action request in _requests.GetConsumingEnumerable())
				request();
		})
		{ IsBackground = true, Name = "file-dialog" };
		if (OperatingSystem.IsWindows())
			_thread.SetApartmentState(ApartmentState.STA);
		_thread.Start();
	}
}
