using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// The graphics jobs: meshes of children combined into one, bone and seat rotations, highlighted 3D
// objects, the camera pre-render hook, textures scaled and mipmapped by the job system, the GUI
// images read from Ini/Images.ini, and the tools and caches around them. Each runs through the
// engine stand-in as Unity would start it (Start, Update and LateUpdate from EngineLoop.RunFrame,
// or its inspector context menu).
public class GraphicsTests
{
	const float Eps = 1e-4f;

	// A unit quad in the XY plane: corners (0,0) (1,0) (1,1) (0,1), normals -Z, tangents along
	// the diagonal (0.7071, 0.7071), one triangle per submesh when split.
	static Mesh Quad(string name, bool twoSubmeshes = false)
	{
		Mesh mesh = new Mesh();
		mesh.name = name;
		mesh.vertices = new Vector3[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(1f, 1f, 0f), new Vector3(0f, 1f, 0f) };
		mesh.normals = new Vector3[] { new Vector3(0f, 0f, -1f), new Vector3(0f, 0f, -1f), new Vector3(0f, 0f, -1f), new Vector3(0f, 0f, -1f) };
		Vector4 tangent = new Vector4(0.70710678f, 0.70710678f, 0f, 1f);
		mesh.tangents = new Vector4[] { tangent, tangent, tangent, tangent };
		mesh.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
		if (twoSubmeshes)
		{
			mesh.subMeshCount = 2;
			mesh.SetTriangles(new int[] { 0, 1, 2 }, 0);
			mesh.SetTriangles(new int[] { 0, 2, 3 }, 1);
		}
		else
			mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
		return mesh;
	}

	// A cube of side 1 from (0,0,0) to (1,1,1): 8 corners, 12 triangles.
	static Mesh Cube()
	{
		Mesh mesh = new Mesh();
		mesh.name = "Cube";
		Vector3[] v = new Vector3[8];
		for (int i = 0; i < 8; i++)
			v[i] = new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1);
		mesh.vertices = v;
		mesh.triangles = new int[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
		return mesh;
	}

	static GameObject Child(GameObject parent, string name, Mesh mesh, params Material[] materials)
	{
		GameObject child = new GameObject(name);
		child.transform.SetParent(parent.transform, false);
		child.AddComponent<MeshFilter>().sharedMesh = mesh;
		if (materials.Length > 0)
			child.AddComponent<MeshRenderer>().sharedMaterials = materials;
		return child;
	}

	static Material NamedMaterial(string name)
	{
		Material material = new Material(Shader.Find("Standard"));
		material.name = name;
		return material;
	}

	static void AssertVector(Vector3 expected, Vector3 actual)
	{
		Assert.Equal(expected.x, actual.x, 4);
		Assert.Equal(expected.y, actual.y, 4);
		Assert.Equal(expected.z, actual.z, 4);
	}

	static void AssertQuaternion(float x, float y, float z, float w, Quaternion q)
	{
		Assert.Equal(x, q.x, 4);
		Assert.Equal(y, q.y, 4);
		Assert.Equal(z, q.z, 4);
		Assert.Equal(w, q.w, 4);
	}

//----------------------------------------------------------------------------
	// Two cubes under a combiner set to combine on start, one frame later: the parent gets one mesh
	// with the summed vertices placed in its own space, and the cubes are switched off.
	[Fact]
	public void MeshCombinerCombinesChildCubesOnStart()
	{
		using (TestEnv env = new TestEnv())
		{
			Material stone = NamedMaterial("Stone");
			GameObject parent = new GameObject("Wall");
			parent.transform.localPosition = new Vector3(10f, 0f, 0f);
			GameObject a = Child(parent, "A", Cube(), stone);
			GameObject b = Child(parent, "B", Cube(), stone);
			b.transform.localPosition = new Vector3(3f, 0f, 0f);
			b.transform.localScale = new Vector3(2f, 2f, 2f);
			MeshCombiner combiner = parent.AddComponent<MeshCombiner>();
			combiner.combineOnStart = true;
			combiner.frameToWait = 1;

			EngineLoop.RunFrame();
			Assert.Null(parent.GetComponent<MeshFilter>());
			EngineLoop.RunFrame();

			Mesh combined = parent.GetComponent<MeshFilter>().sharedMesh;
			Assert.Equal(16, combined.vertexCount);
			Assert.Equal(72, combined.triangles.Length);
			// The parts are listed last first: B's corners, then A's; corner 7 is (1,1,1).
			Vector3[] vertices = combined.vertices;
			AssertVector(new Vector3(5f, 2f, 2f), vertices[7]);
			AssertVector(new Vector3(1f, 1f, 1f), vertices[15]);
			Assert.Same(stone, parent.GetComponent<Renderer>().sharedMaterials[0]);
			Assert.False(a.activeSelf);
			Assert.False(b.activeSelf);
		}
	}

	// "Combine Now" with two materials: one mesh with a submesh per material, built by
	// CombinedMeshBuilder; tangents follow the scaled surface, and a filter without a renderer is left out.
	[Fact]
	public void CombineNowMergesSubmeshesPerMaterial()
	{
		using (TestEnv env = new TestEnv())
		{
			Material a = NamedMaterial("A");
			Material b = NamedMaterial("B");
			GameObject parent = new GameObject("Stand");
			GameObject q1 = Child(parent, "Q1", Quad("q1"), a);
			GameObject q2 = Child(parent, "Q2", Quad("q2", true), a, b);
			q2.transform.localPosition = new Vector3(10f, 0f, 0f);
			q2.transform.localScale = new Vector3(2f, 1f, 1f);
			GameObject hidden = Child(parent, "Collision", Quad("collision"));

			parent.AddComponent<MeshCombiner>().CombineSelf();

			Mesh combined = parent.GetComponent<MeshFilter>().sharedMesh;
			Assert.Equal(8, combined.vertexCount);
			Assert.Equal(2, combined.subMeshCount);
			Material[] materials = parent.GetComponent<Renderer>().sharedMaterials;
			Assert.Equal(new string[] { "A", "B" }, new string[] { materials[0].name, materials[1].name });
			// Parts are listed last first: q2's vertices come first, then q1's.
			Assert.Equal(new int[] { 0, 1, 2, 4, 5, 6, 4, 6, 7 }, combined.GetTriangles(0));
			Assert.Equal(new int[] { 0, 2, 3 }, combined.GetTriangles(1));
			AssertVector(new Vector3(12f, 1f, 0f), combined.vertices[2]);
			AssertVector(new Vector3(1f, 1f, 0f), combined.vertices[6]);
			// The diagonal (1,1) stretched by (2,1) is (2,1): normalized (0.8944, 0.4472).
			Vector4 tangent = combined.tangents[0];
			Assert.Equal(0.8944f, tangent.x, 3);
			Assert.Equal(0.4472f, tangent.y, 3);
			Assert.False(q1.activeSelf);
			Assert.False(q2.activeSelf);
			Assert.True(hidden.activeSelf);
		}
	}

	// A quad under a parent mirrored on X: each of its triangles is turned back in the combined mesh.
	[Fact]
	public void CombineNowFlipsFacesMirroredByAParent()
	{
		using (TestEnv env = new TestEnv())
		{
			GameObject parent = new GameObject("Stand");
			GameObject mirror = new GameObject("Mirror");
			mirror.transform.SetParent(parent.transform, false);
			mirror.transform.localScale = new Vector3(-1f, 1f, 1f);
			Child(mirror, "Q", Quad("q", true), NamedMaterial("A"), NamedMaterial("B"));

			parent.AddComponent<MeshCombiner>().CombineSelf();

			Mesh combined = parent.GetComponent<MeshFilter>().sharedMesh;
			Assert.Equal(new int[] { 0, 2, 1 }, combined.GetTriangles(0));
			Assert.Equal(new int[] { 0, 3, 2 }, combined.GetTriangles(1));
		}
	}

	// Combined objects destroyed afterwards: a seat's back, a child of the seat, is combined
	// too before both go.
	[Fact]
	public void CombineNowDestroysCombinedChildrenWithTheirDescendants()
	{
		using (TestEnv env = new TestEnv())
		{
			Material a = NamedMaterial("A");
			GameObject parent = new GameObject("Row");
			GameObject seat = Child(parent, "Seat", Quad("seat"), a);
			Child(seat, "Back", Quad("back"), a).transform.localPosition = new Vector3(0f, 0f, 1f);
			MeshCombiner combiner = parent.AddComponent<MeshCombiner>();
			combiner.destroyAfterOptimized = true;

			combiner.CombineSelf();

			Assert.Equal(8, parent.GetComponent<MeshFilter>().sharedMesh.vertexCount);
			Assert.Equal(0, parent.transform.childCount);
		}
	}

	// "Combine Now on Children": each child group is combined on its own, and the combiner turns
	// itself off.
	[Fact]
	public void CombineNowOnChildrenCombinesEachChild()
	{
		using (TestEnv env = new TestEnv())
		{
			Material a = NamedMaterial("A");
			GameObject root = new GameObject("Stadium");
			GameObject left = new GameObject("Left");
			left.transform.SetParent(root.transform, false);
			Child(left, "Seat1", Quad("seat"), a);
			Child(left, "Seat2", Quad("seat"), a).transform.localPosition = new Vector3(0f, 0f, 1f);
			GameObject right = new GameObject("Right");
			right.transform.SetParent(root.transform, false);
			Child(right, "Seat3", Quad("seat"), a);
			MeshCombiner combiner = root.AddComponent<MeshCombiner>();
			combiner.combineOnStart = true;

			combiner.CombineChildren();

			Assert.Equal(8, left.GetComponent<MeshFilter>().sharedMesh.vertexCount);
			Assert.Equal(4, right.GetComponent<MeshFilter>().sharedMesh.vertexCount);
			Assert.Null(root.GetComponent<MeshFilter>());
			Assert.False(combiner.combineOnStart);
			Assert.False(combiner.enabled);
		}
	}

//----------------------------------------------------------------------------
	// A bone mirrored on X after animation each LateUpdate, once per new rotation; a change of
	// axis remaps the source rotation, not the mirrored one. Start moves it under its new parent.
	[Fact]
	public void MirrorRotationRemapsTheBoneInLateUpdate()
	{
		using (TestEnv env = new TestEnv())
		{
			GameObject rig = new GameObject("Rig");
			GameObject bone = new GameObject("Bone");
			bone.transform.localRotation = new Quaternion(0f, 0.70710678f, 0f, 0.70710678f);
			MirrorRotation mirror = bone.AddComponent<MirrorRotation>();
			mirror.m_Axis = MirrorRotation.MirrorAxis.X;
			mirror.m_NewParent = rig.transform;

			EngineLoop.RunFrame();
			Assert.Same(rig.transform, bone.transform.parent);
			AssertQuaternion(0f, -0.70710678f, 0f, 0.70710678f, bone.transform.localRotation);
			EngineLoop.RunFrame();
			AssertQuaternion(0f, -0.70710678f, 0f, 0.70710678f, bone.transform.localRotation);

			// A half turn about Y in parent space after the 90 degree turn: 270 degrees about Y.
			mirror.m_Axis = MirrorRotation.MirrorAxis.FlipY;
			EngineLoop.RunFrame();
			AssertQuaternion(0f, 0.70710678f, 0f, -0.70710678f, bone.transform.localRotation);
		}
	}

	// A seat swaying from the moment it is enabled: after a quarter period, sin = 1, so the full
	// 30 degrees about X turns the seat about its own X axis, after the rotation it had at Start
	// (90 degrees about Y).
	[Fact]
	public void SeatSwayRotatesFromItsStartRotation()
	{
		using (TestEnv env = new TestEnv())
		{
			GameUtils.TotalSeconds = 100.0;
			GameObject seat = new GameObject("Seat");
			seat.transform.localRotation = new Quaternion(0f, 0.70710678f, 0f, 0.70710678f);
			SeatSway sway = seat.AddComponent<SeatSway>();
			sway.m_Speed = new Vector3(1f, 1f, 1f);
			sway.m_MaxRotation = new Vector3(30f, 0f, 0f);

			GameUtils.TotalSeconds = 100.0 + Math.PI / 2.0;
			EngineLoop.RunFrame();

			// (0, sin 45, 0, cos 45) * (sin 15, 0, 0, cos 15)
			AssertQuaternion(0.18301f, 0.68301f, -0.18301f, 0.68301f, seat.transform.localRotation);
		}
	}

	// The width of a seat is the U span of its bottom edges: a quad with U 0.10..0.35 and V
	// 0.2..0.9 in millimetres (x1000) is 250 wide and spans V 0.2..0.9.
	[Fact]
	public void SeatMeshReplacerMeasuresSeatWidthAndUvRange()
	{
		using (TestEnv env = new TestEnv())
		{
			Mesh mesh = Quad("seat");
			mesh.uv = new Vector2[] { new Vector2(0.10f, 0.2f), new Vector2(0.35f, 0.2f), new Vector2(0.35f, 0.9f), new Vector2(0.10f, 0.9f) };
			GameObject seat = new GameObject("Seat");
			seat.transform.localPosition = new Vector3(0f, 5f, 0f);
			float maxV, minV;

			int width = SeatMeshReplacer.CalculateSeatWidthAndUvRange(seat.transform, mesh, out maxV, out minV, 1000);

			Assert.Equal(250, width);
			Assert.Equal(0.9f, maxV, 5);
			Assert.Equal(0.2f, minV, 5);
		}
	}

//----------------------------------------------------------------------------
	// A highlighted object pulses the colour of its materials between 1 and 0.5 every 2*pi/5 s
	// (unscaled time pi/10, 2pi/10, 3pi/10: 1, 0.75, 0.5), except the ones named in m_DontBlink;
	// turning it off puts the original materials back. The mouse over it is heard from the engine.
	[Fact]
	public void HoverHighlightPulsesAndRestoresMaterials()
	{
		using (TestEnv env = new TestEnv())
		{
			Material paint = NamedMaterial("Paint");
			paint.color = new Color(1f, 1f, 1f, 0.8f);
			Material grass = NamedMaterial("New_grass");
			grass.color = Color.white;
			GameObject board = new GameObject("Board");
			Renderer renderer = board.AddComponent<MeshRenderer>();
			renderer.sharedMaterials = new Material[] { paint, grass };
			HoverHighlight highlight = board.AddComponent<HoverHighlight>();
			EngineLoop.FixedFrameTime = (float)(Math.PI / 10.0);

			highlight.EnableHighlight();
			float[] pulse = new float[] { 1f, 0.75f, 0.5f };
			for (int i = 0; i < pulse.Length; i++)
			{
				EngineLoop.RunFrame();
				Material[] shown = renderer.sharedMaterials;
				Assert.Equal(pulse[i], shown[0].color.r, 3);
				Assert.Equal(0.8f, shown[0].color.a, 5);
				Assert.Equal(1f, shown[1].color.r, 5);
			}
			EngineLoop.Broadcast("OnMouseEnter");
			Assert.True(highlight.m_MouseIn);

			highlight.DisableHighlight();
			Assert.Equal(1f, renderer.sharedMaterials[0].color.r, 5);
			Assert.False(highlight.enabled);
		}
	}

	// Captured again while highlighted, as after a change of renderers: the originals are put
	// back first and the old copies freed, so turning it off shows the colour untinted.
	[Fact]
	public void HoverHighlightCapturesAgainFromTheOriginals()
	{
		using (TestEnv env = new TestEnv())
		{
			Material paint = NamedMaterial("Paint");
			paint.color = Color.white;
			GameObject board = new GameObject("Board");
			Renderer renderer = board.AddComponent<MeshRenderer>();
			renderer.sharedMaterials = new Material[] { paint };
			HoverHighlight highlight = board.AddComponent<HoverHighlight>();
			EngineLoop.FixedFrameTime = (float)(Math.PI / 10.0);
			highlight.EnableHighlight();
			EngineLoop.RunFrame();
			EngineLoop.RunFrame();
			Material copy = renderer.sharedMaterials[0];
			Assert.Equal(0.75f, copy.color.r, 3);

			highlight.Capture();
			highlight.DisableHighlight();

			Assert.Equal(1f, renderer.sharedMaterials[0].color.r, 5);
			Assert.False(copy);
		}
	}

	// The game system as seen by the hooks: it counts what it is asked to do.
	class RecordingGame : GameSystem
	{
		public int PreRenders;
		public int Screenshots;

		public override void OnPreRender() { PreRenders++; }
		public override void CaptureCrashScreenshot() { Screenshots++; }
	}

	static RecordingGame StartRecordingGame()
	{
		GameObject go = new GameObject("GameSystem");
		go.SetActive(false);
		RecordingGame game = go.AddComponent<RecordingGame>();
		GameSystem.m_pCurrent = game;
		return game;
	}

	// The camera's pre-render reaches the current game system through the hook on the camera.
	[Fact]
	public void PreRenderHookForwardsTheCameraPreRender()
	{
		using (TestEnv env = new TestEnv())
		{
			try
			{
				RecordingGame game = StartRecordingGame();
				GameObject camera = new GameObject("CameraBackground");
				camera.AddComponent<Camera>();
				camera.AddComponent<PreRenderHook>();

				EngineLoop.RunFrame();
				EngineLoop.RunFrame();

				Assert.Equal(2, game.PreRenders);
			}
			finally
			{
				GameSystem.m_pCurrent = null;
			}
		}
	}

//----------------------------------------------------------------------------
	// A 4x4 texture with R = 60x and G = 60y.
	static Texture2D Ramp(TextureFormat format, bool mipChain)
	{
		Texture2D texture = new Texture2D(4, 4, format, mipChain);
		Color32[] pixels = new Color32[16];
		for (int y = 0; y < 4; y++)
			for (int x = 0; x < 4; x++)
				pixels[y * 4 + x] = new Color32((byte)(60 * x), (byte)(60 * y), 0, 255);
		texture.SetPixels32(pixels);
		return texture;
	}

	static int[] Reds(Texture2D texture, int mip)
	{
		Color[] pixels = texture.GetPixels(mip);
		int[] reds = new int[pixels.Length];
		for (int i = 0; i < pixels.Length; i++)
			reds[i] = ((Color32)pixels[i]).r;
		return reds;
	}

	// Halving a 4x4 ramp with the bicubic job: each output pixel sits half way between two source
	// columns (0,60 and 120,180 with the clamped neighbours), giving 19.7 and 160.3 with the
	// default tension. An RGB24 source gives the same RGBA32 result.
	[Fact]
	public void ScaleTextureHalvesRgbaAndRgbTextures()
	{
		using (TestEnv env = new TestEnv())
		{
			foreach (TextureFormat format in new TextureFormat[] { TextureFormat.RGBA32, TextureFormat.RGB24 })
			{
				Texture2D scaled = Ramp(format, false).ScaleTexture(0.5f);

				Assert.Equal(2, scaled.width);
				Assert.Equal(2, scaled.height);
				Assert.Equal(TextureFormat.RGBA32, scaled.format);
				Assert.Equal(new int[] { 20, 160, 20, 160 }, Reds(scaled, 0));
				Assert.Equal(160, ((Color32)scaled.GetPixel(0, 1)).g);
			}
			Assert.Null(Ramp(TextureFormat.RGBA32, false).ScaleTexture(0.1f));
		}
	}

	// Mipmaps made in place by chained half-scale jobs: the 4x4 ramp gives 20,160 then 90. Sizes
	// that are not powers of two, and non-square ones, fill every level down to 1x1.
	[Fact]
	public void GenerateMipMapsFillsEveryLevel()
	{
		using (TestEnv env = new TestEnv())
		{
			Texture2D ramp = Ramp(TextureFormat.RGBA32, true);
			ramp.GenerateMipMaps(true, TextureScaler.DefaultTension, true);
			Assert.Equal(new int[] { 20, 160, 20, 160 }, Reds(ramp, 1));
			Assert.Equal(new int[] { 90 }, Reds(ramp, 2));

			foreach (Texture2D texture in new Texture2D[] {
				new Texture2D(6, 6, TextureFormat.RGBA32, true), new Texture2D(8, 2, TextureFormat.RGBA32, true),
				new Texture2D(8, 2, TextureFormat.RGB24, true), new Texture2D(7, 3, TextureFormat.RGB24, true) })
			{
				Color[] plain = new Color[texture.width * texture.height];
				for (int i = 0; i < plain.Length; i++)
					plain[i] = new Color32(200, 100, 50, 255);
				texture.SetPixels(plain);

				texture.GenerateMipMaps(true, TextureScaler.DefaultTension, true);

				for (int mip = 1; mip < texture.mipmapCount; mip++)
					foreach (int red in Reds(texture, mip))
						Assert.Equal(200, red);
			}
		}
	}

//----------------------------------------------------------------------------
	// What GameSystem.LoadSettings does for the images, from a fresh Ini/Images.ini: the images'
	// default material from Resources, then Image.InitShaderIds. The image statics are cleared
	// first, as in a fresh game.
	static Material StartImages(TestEnv env, string imagesIni)
	{
		env.Write("Ini/Images.ini", imagesIni);
		Material blend = new Material(Shader.Find("Unlit/Transparent"));
		blend.name = "Blend";
		Resources.RegisterPrefab("Menu/Materials/Blend", blend);
		Image.textureFormatSupport.Clear();
		Image.ImageCache.Clear();
		typeof(Image).GetField("imagesIni", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		Image.InitShaderIds();
		return blend;
	}

	// One second into the game, a stage scrolling (0.5, 0.25) per second is offset by (0.5, 0.25),
	// its colour wave (base 0.5, amplitude 0.5) is at its minimum and its alpha is one minus the
	// entity's.
	[Fact]
	public void ImageStageAnimatesFromImagesIni()
	{
		using (TestEnv env = new TestEnv())
		{
			StartImages(env, "[Scroller]\r\nTexture = #white\r\nTcMod = Scroll 0.5 0.25\r\nRgbGen = Wave Sin 0.5 0.5 0 1\r\nAlphaGen = OneMinusEntity\r\n");
			GameUtils.GameTime = 1.0;
			Image image = Image.GetOrCreate("Scroller");
			Color color = new Color(1f, 1f, 1f, 0.25f);

			image.PrepareShaderState(ref color);
			Matrix4x4 matrix = Matrix4x4.zero;
			image.stages[0].GetTcModMatrix(0, ref matrix);

			Assert.Equal(0.5f, matrix[0, 3], 5);
			Assert.Equal(0.25f, matrix[1, 3], 5);
			Assert.Equal(1f, matrix[0, 0], 5);
			Assert.Equal(1f, matrix[1, 1], 5);
			Assert.Equal(0.5f, color.r, 5);
			Assert.Equal(0.75f, color.a, 5);
			Assert.Same(image, Image.GetOrCreate("Scroller"));
			Assert.Equal(2, image.RefCount);
		}
	}

	// The parsing and wave rules the stages rest on: a trailing ';' after a TcMod leaves an empty
	// operation that changes nothing; a wave whose phase is before the start of time still runs in
	// its range (Triangle a quarter into its cycle: 0.5).
	[Fact]
	public void ImageStageToleratesTrailingSeparatorAndNegativePhase()
	{
		using (TestEnv env = new TestEnv())
		{
			StartImages(env, "[Trailing]\r\nTexture = #white\r\nTcMod = Scroll 0.5 0.25;\r\n\r\n"
				+ "[Early]\r\nTexture = #white\r\nRgbGen = Wave Triangle 0 1 -1.75 1\r\n");
			GameUtils.GameTime = 1.0;
			Color color = Color.white;
			Image trailing = Image.GetOrCreate("Trailing");
			trailing.PrepareShaderState(ref color);
			Matrix4x4 matrix = Matrix4x4.zero;
			trailing.stages[0].GetTcModMatrix(0, ref matrix);
			Assert.Equal(0.5f, matrix[0, 3], 5);
			Assert.Equal(0.25f, matrix[1, 3], 5);

			color = Color.white;
			Image.GetOrCreate("Early").PrepareShaderState(ref color);
			Assert.Equal(0.5f, color.r, 5);
		}
	}

	// An image drawn with the images chained before and after it: each is drawn once, with the
	// colour the caller gave, not the one the first image's stages made of it.
	[Fact]
	public void ImageDrawsItsChainWithTheCallersColour()
	{
		using (TestEnv env = new TestEnv())
		{
			StartImages(env, "[Button]\r\nTexture = #white\r\nTcMod = Scroll 1 0\r\nBefore = Shadow\r\nAfter = Shine\r\n\r\n"
				+ "[Shadow]\r\nTexture = #black\r\n\r\n[Shine]\r\nTexture = #white\r\n");
			GuiManager.ScreenConfig oldScreen = GuiManager.m_CurrentScreen;
			GuiManager.m_CurrentScreen = GuiManager.m_ScreenConfig[1];
			try
			{
				Image button = Image.GetOrCreate("Button");
				Assert.Same(Image.GetOrCreate("Shine"), button.afterImage);
				Color gray = new Color(0.5f, 0.5f, 0.5f, 1f);

				button.Draw(new Rect(10f, 10f, 100f, 40f), gray);

				Assert.Equal(gray, GUI.color);
			}
			finally
			{
				GuiManager.m_CurrentScreen = oldScreen;
			}
		}
	}

	// A texture's wrap mode: the ini's TextureN_Repeat value when given, else Repeat for a
	// scrolling stage and Clamp otherwise.
	[Fact]
	public void ImageTextureWrapModeFollowsTheIni()
	{
		using (TestEnv env = new TestEnv())
		{
			Texture2D tile = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			string art = Path.Combine(env.Data, "Menu", "Art");
			Directory.CreateDirectory(art);
			File.WriteAllBytes(Path.Combine(art, "Tile.png"), tile.EncodeToPNG());
			StartImages(env, "[Tiled]\r\nTexture = Tile\r\nTexture_Repeat = 0\r\nTcMod = Rotate 10\r\n\r\n"
				+ "[Turned]\r\nTexture = Tile\r\nTcMod = Rotate 10\r\n\r\n"
				+ "[Scrolled]\r\nTexture = Tile\r\nTcMod = Scroll 1 0\r\n");

			Assert.Equal(TextureWrapMode.Repeat, Image.GetOrCreate("Tiled").GetTexture().wrapMode);
			Assert.Equal(TextureWrapMode.Clamp, Image.GetOrCreate("Turned").GetTexture().wrapMode);
			Assert.Equal(TextureWrapMode.Repeat, Image.GetOrCreate("Scrolled").GetTexture().wrapMode);
		}
	}

	// The menus' image cache of two slots: loading A, B, A, C evicts B, the least recently used,
	// and releases its image.
	[Fact]
	public void ObjectCacheEvictsTheLeastRecentlyUsedImage()
	{
		using (TestEnv env = new TestEnv())
		{
			StartImages(env, "[A]\r\nTexture = #white\r\n\r\n[B]\r\nTexture = #white\r\n\r\n[C]\r\nTexture = #black\r\n");
			ObjectCache cache = new ObjectCache(2);

			Image a = cache.Load("A", true);
			cache.Load("B", true);
			Assert.Same(a, cache.Load("A", true));
			cache.Load("C", true);

			Assert.Equal(new string[] { "A", "C" }, new string[] { cache.Entries[0].Key, cache.Entries[1].Key });
			Assert.False(Image.ImageCache.ContainsKey("B"));
			Assert.True(Image.ImageCache.ContainsKey("A"));
		}
	}

	// The same scheme for textures, here the ones the game's Resources hold.
	[Fact]
	public void TextureCacheEvictsTheLeastRecentlyUsedTexture()
	{
		using (TestEnv env = new TestEnv())
		{
			Texture2D[] textures = new Texture2D[3];
			for (int i = 0; i < 3; i++)
			{
				textures[i] = new Texture2D(2, 2);
				Resources.RegisterPrefab("Tex" + i, textures[i]);
			}
			TextureCache cache = new TextureCache(2);

			Assert.Same(textures[0], cache.Load("Tex0", true));
			cache.Load("Tex1", true);
			cache.Load("Tex0", true);
			Assert.Same(textures[2], cache.Load("Tex2", true));

			Assert.Equal(new string[] { "Tex0", "Tex2" }, new string[] { cache.Entries[0].Key, cache.Entries[1].Key });
		}
	}

//----------------------------------------------------------------------------
	// The main-loop watchdog: entering a loop that was not left records the loop's count and time
	// in the ini under [Intern], and the first such failure sets the exit mode and takes one crash
	// screenshot; running out of memory only sets the exit mode.
	[Fact]
	public void LoopMonitorRecordsLoopsThatWereNotLeft()
	{
		using (TestEnv env = new TestEnv())
		{
			IniFile oldIni = GameUtils.IniConfig;
			try
			{
				RecordingGame game = StartRecordingGame();
				GameUtils.IniConfig = new IniFile("MyGame.ini", true, false);
				GameUtils.GameTime = 12.5;
				LoopMonitor.IsFirstFailure = true;
				LoopMonitor.ExitMode = LoopMonitor.LoopExitMode.None;

				LoopMonitor.Enter(LoopId.Step01);
				LoopMonitor.ExitLoop(LoopId.Step01);
				LoopMonitor.Enter(LoopId.Step01);
				LoopMonitor.ExitLoop(LoopId.Step01);
				Assert.Equal(0, game.Screenshots);

				LoopMonitor.Enter(LoopId.Step02);
				LoopMonitor.Enter(LoopId.Step02);
				LoopMonitor.ExitLoop(LoopId.Step02);
				Assert.Contains("called while still in loop", env.Log);
				Assert.Equal(1, GameUtils.IniConfig.GetInt("Intern", "LoopGuiProcess", 0));
				Assert.Equal(12.5, GameUtils.IniConfig.GetDouble("Intern", "LoopGuiProcessTime", 0));
				Assert.Equal(LoopMonitor.LoopExitMode.Game, LoopMonitor.ExitMode);
				Assert.Equal(LoopId.Step02, LoopMonitor.LastLoop);
				Assert.Equal(1, game.Screenshots);

				LoopMonitor.Enter(LoopId.Step04);
				Assert.False(LoopMonitor.CheckLoopExit(LoopId.Step04, new OutOfMemoryException()));
				Assert.Equal(LoopMonitor.LoopExitMode.OutOfMemory, LoopMonitor.ExitMode);
				Assert.Equal(LoopId.Step02, LoopMonitor.LastLoop);
				Assert.Equal(1, game.Screenshots);
			}
			finally
			{
				GameUtils.IniConfig = oldIni;
				GameSystem.m_pCurrent = null;
			}
		}
	}

	// The prediction-copy generator: plain fields are assigned, arrays copied element by element
	// into Dst's own array, and copyable members (C or S then a capital) copied by their own
	// generated method, so that Dst shares nothing with Src.
	[Fact]
	public void StateCopyGeneratorWritesDeepCopies()
	{
		string code = StateCopyGenerator.GenerateCopyCode(typeof(CGfxState));

		Assert.Equal("static internal class CPredictionCopy\n{\n"
			+ "\tstatic internal void Copy(this CGfxState Dst, CGfxState Src)\n\t{\n"
			+ "\t\tDst.Lives = Src.Lives;\n"
			+ "\n\t\tArray.Copy(Src.Scores, Dst.Scores, Dst.Scores.Length);\n"
			+ "\t\tDst.Part.Copy(Src.Part);\n"
			+ "\t}\n"
			+ "\n\tstatic internal void Copy(this CGfxPart Dst, CGfxPart Src)\n\t{\n"
			+ "\t\tDst.Speed = Src.Speed;\n"
			+ "\t}\n}", code);
	}

	// Its snapshot and compare: every value an object graph holds, array elements included, is
	// collected, and a later walk reports each one that changed.
	[Fact]
	public void StateCopyGeneratorReportsChangedValues()
	{
		using (TestEnv env = new TestEnv())
		{
			CGfxState state = new CGfxState();
			state.Scores = new int[] { 5, 7, 9 };
			System.Collections.Generic.List<object> snapshot = StateCopyGenerator.CollectFields(state);
			Assert.Equal(5, snapshot.Count);

			state.Scores[1] = 8;
			state.Part.Speed = 2f;
			int index = 0;
			StateCopyGenerator.CollectFieldValues(state, snapshot, ref index);

			Assert.Contains(".CGfxState->Scores[1] : '8' isn't '7'", env.Log);
			Assert.Contains(".CGfxState.CGfxPart->Speed : '2' isn't '0'", env.Log);
			Assert.DoesNotContain("->Lives", env.Log);
		}
	}

	// The string lookup benchmark runs its four searches and reports each one finding every key.
	[Fact]
	public void StringLookupBenchmarkRunsAndReports()
	{
		using (TestEnv env = new TestEnv())
		{
			GameUtils.RandomSource.Seed(1234u, 613566701u, 858993401u);

			StringLookupBenchmark.RunBenchmark();

			for (int run = 0; run < 4; run++)
				Assert.Matches("Run " + run + ": [0-9.E-]+ ms \\(Total = 100000\\)", env.Log);
		}
	}
}

// A game state and a part of it, as the prediction-copy generator sees them.
class CGfxState
{
	public int Lives;
	public int[] Scores = new int[3];
	public CGfxPart Part = new CGfxPart();
}

class CGfxPart
{
	public float Speed;
}
