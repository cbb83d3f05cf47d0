using System;
using System.IO;

// A fresh game folder for one test: a data folder as the working directory (what the game reads)
// and a persistent folder (what it writes), with the engine stand-in reset.
sealed class TestEnv : IDisposable
{
	public readonly string Root;
	public readonly string Data;
	public readonly string Persistent;
	readonly string m_OldDir;
	readonly TextWriter m_OldOut;
	readonly StringWriter m_Log = new StringWriter();

	public TestEnv()
	{
		Root = Path.Combine(Path.GetTempPath(), "gamesys-test-" + Guid.NewGuid().ToString("N"));
		Data = Path.Combine(Root, "data");
		Persistent = Path.Combine(Root, "persistent");
		Directory.CreateDirectory(Data);
		Directory.CreateDirectory(Persistent);
		m_OldDir = Directory.GetCurrentDirectory();
		m_OldOut = Console.Out;
		Console.SetOut(m_Log);
		Directory.SetCurrentDirectory(Data);
		Environment.SetEnvironmentVariable("GAMESYS_PERSISTENT_DATA", Persistent);
		UnityEngine.EngineLoop.Reset();
		ModFile.ModPaths = null;
		ModFile.ModFolders = null;
	}

	// What the game logged (Debug.Log* writes to standard output) since the test began.
	public string Log { get { return m_Log.ToString(); } }

	// Writes a file under the data folder (or under the persistent folder) and returns its full path.
	public string Write(string relativePath, string text, bool persistent = false)
	{
		string path = Path.Combine(persistent ? Persistent : Data, relativePath);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
		return path;
	}

	public string Read(string relativePath, bool persistent = true)
	{
		return File.ReadAllText(Path.Combine(persistent ? Persistent : Data, relativePath));
	}

	public void Dispose()
	{
		UnityEngine.EngineLoop.Reset();
		Console.SetOut(m_OldOut);
		Directory.SetCurrentDirectory(m_OldDir);
		Environment.SetEnvironmentVariable("GAMESYS_PERSISTENT_DATA", null);
		try { Directory.Delete(Root, true); } catch (IOException) { }
	}
}
