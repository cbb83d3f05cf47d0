// The start: does what the Unity engine and the game's scene do for the GameSys scripts, and no more.
// It builds what the scene holds (the GameSystem object with its inspector fields, the Steam App ID check,
// the prefab that Resources.Load must find), runs the engine stand-in's frame loop and presses the keys
// typed on standard input.
//
// Usage: dotnet run --project host -- <data folder>
//   <KeyCode name>  presses that key for one frame (DownArrow, UpArrow, Return, Escape ...)
//   mouse X Y       moves the pointer to X, Y in GUI coordinates (then Mouse0 clicks there)
//   empty line      prints the texts the menus drew in the last frame, each with where it was drawn
//   quit            quits (so does the end of standard input)
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

internal static class Program
{
	// One frame every ~16 ms, as a 60 Hz display.
	const int FrameMilliseconds = 16;
	// Frames run between two lines of input, so each key press is seen alone and the menus have
	// time to react (typed or piped input alike).
	const int FramesBetweenLines = 15;

	static readonly BlockingCollection<string> s_Lines = new BlockingCollection<string>();

//----------------------------------------------------------------------------
	static int Main(string[] args)
	{
		if(args.Length > 0)
			Directory.SetCurrentDirectory(args[0]);

		BuildScene();

		Console.WriteLine("Host: type a key name (DownArrow, UpArrow, Return, Escape ...) to press it, mouse X Y to move the pointer, an empty line to print the menu texts, quit to leave.");
		// Ctrl+C quits as the end of input does, so the game still saves its settings.
		Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) {
			e.Cancel = true;
			s_Lines.Add(null);
		};
		Thread reader = new Thread(ReadLines);
		reader.IsBackground = true;
		reader.Start();

		Stopwatch clock = Stopwatch.StartNew();
		long nextFrame = 0;
		int waitFrames = FramesBetweenLines;
		bool started = false;
		while(!EngineLoop.QuitRequested) {
			if(waitFrames > 0)
				waitFrames--;
			else {
				string line;
				if(s_Lines.TryTake(out line)) {
					HandleLine(line);
					waitFrames = FramesBetweenLines;
				}
			}
			EngineLoop.RunFrame();
			if(!started) {
				// The first frame ran Start; then the window gets the focus.
				started = true;
				EngineLoop.Broadcast("OnApplicationFocus", true);
			}

			nextFrame += FrameMilliseconds;
			long wait = nextFrame - clock.ElapsedMilliseconds;
			if(wait > 0)
				Thread.Sleep((int)wait);
			else
				nextFrame = clock.ElapsedMilliseconds;
		}
		EngineLoop.Shutdown();
		return 0;
	}

//----------------------------------------------------------------------------
	// What the scene holds.
	internal static void BuildScene()
	{
		// What the game's Resources hold and the code loads: the prefab of a sound channel
		// (SoundManager.Initialize) and the menus' default image material (Image, CMenu).
		GameObject audioSource = new GameObject("AudioSource");
		audioSource.AddComponent<AudioSource>();
		Resources.RegisterPrefab("Specifics/Data/AudioSource", audioSource);
		Material blend = new Material(Shader.Find("Unlit/Transparent"));
		blend.name = "Blend";
		Resources.RegisterPrefab("Menu/Materials/Blend", blend);

		// Steam App ID check, as in a Steam build: it enables Steam only when KeyStore.txt says so.
		GameObject steamAppId = new GameObject("SteamAppId");
		steamAppId.SetActive(false);
		SteamAppIdValidator validator = steamAppId.AddComponent<SteamAppIdValidator>();
		validator.m_SteamAppIdNum = GameSystem.m_SteamAppIdNum;
		steamAppId.SetActive(true);

		// Cameras: the background camera renders the menus (and forwards its pre-render to the
		// game system); the 3D menu camera shows the menus' 3D objects.
		Camera cameraBackground = new GameObject("CameraBackground").AddComponent<Camera>();
		cameraBackground.gameObject.AddComponent<PreRenderHook>();
		Camera cameraMenu3D = new GameObject("CameraMenu3D").AddComponent<Camera>();
		Light menuLight = new GameObject("MenuLight").AddComponent<Light>();
		GameObject rewiredInputManager = new GameObject("Rewired Input Manager");

		// The game's build number: listed hosts of another build are left out of the valid count, and
		// CheckNewBuild flags a later one.
		GameSystem.m_GameBuild = 1;
		// The game system, its inspector fields set before it wakes, as a scene loads.
		GameObject game = new GameObject("GameSystem");
		game.SetActive(false);
		GameSystem gameSystem = game.AddComponent<GameSystem>();
		gameSystem.m_MyGuiSkin = CreateSkin();
		gameSystem.m_CameraBackground = cameraBackground;
		gameSystem.m_CameraMenu3D = cameraMenu3D;
		gameSystem.m_MenuLight = menuLight;
		gameSystem.m_Background3D = new GameObject[] { CreateBackgroundQuad("Background3D_0"), CreateBackgroundQuad("Background3D_1") };
		gameSystem.m_RewiredInputManager = rewiredInputManager;
		game.SetActive(true);
	}

//----------------------------------------------------------------------------
	// The GUI skin with the styles the code and the menus ask for.
	static GUISkin CreateSkin()
	{
		GUISkin skin = new GUISkin();
		skin.name = "GameSkin";
		// GuiManager reads a font style's fontSize as a scale of the size a menu font gives (0 keeps it),
		// and a box style's as its border scale in hundredths.
		skin.customStyles = new GUIStyle[] {
			CreateStyle("HugeChars", 0),
			CreateStyle("BigFont", 0),
			CreateStyle("NormalFont", 0),
			CreateStyle("SmallFont", 0),
			CreateStyle("DialogBg", 100),
			CreateStyle("TooltipBg", 100)
		};
		return skin;
	}

	static GUIStyle CreateStyle(string name, int fontSize)
	{
		GUIStyle style = new GUIStyle();
		style.name = name;
		style.fontSize = fontSize;
		return style;
	}

//----------------------------------------------------------------------------
	// A layer of the menus' 3D background: a unit quad facing the camera, hidden until a menu uses it.
	static GameObject CreateBackgroundQuad(string name)
	{
		GameObject quad = new GameObject(name);
		Mesh mesh = new Mesh();
		mesh.name = "Quad";
		mesh.vertices = new Vector3[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
		mesh.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
		mesh.triangles = new int[] { 0, 3, 1, 3, 0, 2 };
		quad.AddComponent<MeshFilter>().sharedMesh = mesh;
		quad.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { (Material)Resources.Load("Menu/Materials/Blend") };
		quad.SetActive(false);
		return quad;
	}

//----------------------------------------------------------------------------
	static void ReadLines()
	{
		string line;
		while((line = Console.ReadLine()) != null)
			s_Lines.Add(line);
		s_Lines.Add(null);
	}

//----------------------------------------------------------------------------
	static void HandleLine(string line)
	{
		if(line == null || line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase)) {
			Application.Quit();
			return;
		}
		line = line.Trim();
		if(line.Length == 0) {
			Console.WriteLine("--- Texts drawn in the last frame ---");
			// Each text with the centre of where it was drawn, in GUI coordinates.
			for(int i = 0; i < GUI.DrawnTexts.Count; i++)
				Console.WriteLine("{0}  ({1:0}, {2:0})", GUI.DrawnTexts[i], GUI.DrawnPositions[i].x, GUI.DrawnPositions[i].y);
			Console.WriteLine("---");
			return;
		}
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		float x, y;
		if(words.Length == 3 && words[0].Equals("mouse", StringComparison.OrdinalIgnoreCase)
			&& float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
			&& float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) {
			// GUI coordinates have their origin at the top left, the mouse's at the bottom left.
			Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
			return;
		}
		KeyCode key;
		if(Enum.TryParse(line, true, out key) && !char.IsDigit(line[0]))
			Input.PressKey(key);
		else
			Console.WriteLine("Unknown key name '{0}': type a KeyCode name (DownArrow, Return, Escape ...), mouse X Y, an empty line, or quit", line);
	}
}
