using System;
using System.Collections.Generic;
using UnityEngine;

public class Image : RefCountedObject {
    /// <summary>
    /// INI file holding one section per image, opened by InitShaderIds and read by every
    /// constructor, so construction before InitShaderIds has no file to read.
    /// </summary>
    private static IniFile imagesIni;
    /// <summary>
    /// Prefix put in front of every texture path read from the INI before it is loaded, e.g.
    /// "Buttons/ok" becomes "Menu/Art/Buttons/ok".
    /// </summary>
    public const string ArtPath = "Menu/Art/";
    /// <summary>
    /// Upper bound on stages per image; it sizes the shader property id tables and limits the
    /// TextureN keys the constructor looks for.
    /// </summary>
    private const int MaxTextures = 8;
    /// <summary>
    /// Per-stage texture property ids: index 0 is "_MainTex", index i is "_Texture{i+1}" (index 1
    /// is "_Texture2"), filled by InitShaderIds.
    /// </summary>
    public static readonly int[] mainTexPropertyIds = new int[MaxTextures];
    /// <summary>
    /// Per-stage colour property ids: index 0 is "_Color", index i is "_Color{i+1}".
    /// </summary>
    public static readonly int[] colorPropertyIds = new int[MaxTextures];
    public static int MainTexId;
    public static int MetallicGlossMapId;
    /// <summary>
    /// Global draw serial that Draw increments on each top-level call; linked Before/After images
    /// compare their lastDrawSerial against it.
    /// </summary>
    private static int drawSerialCounter;
    /// <summary>
    /// Colour passed into the current PrepareShaderState call, before any generator runs; the
    /// Entity and OneMinusEntity generators read it.
    /// </summary>
    private static Color entityColor;
    /// <summary>
    /// Colour of the stage before the one being processed in PrepareShaderState; the Prev generator
    /// copies from it.
    /// </summary>
    private static Color prevStageColor;
    /// <summary>
    /// Material used by DrawQuad when no material is given, and the target of the texture matrix
    /// when an image has no material.
    /// </summary>
    private static Material defaultMaterial;
    public string ImageName;
    /// <summary>
    /// Texture stages; the constructor always creates at least one, and stage 0 carries the main
    /// texture returned by GetTexture.
    /// </summary>
    public Stage[] stages;
    public Material material;
    /// <summary>
    /// Nine-slice corner size in texture pixels (DrawNineSlice divides it by the texture width to
    /// get a UV fraction); 0 turns nine-slicing off.
    /// </summary>
    public float roundSize;
    /// <summary>
    /// Vertical corner size; the constructor defaults it to roundSize when RoundSizeV is absent.
    /// </summary>
    public float roundSizeV;
    /// <summary>
    /// Multiplier from corner texture pixels to on-screen corner size, kept separate so the UV
    /// corner stays the same while the drawn corner grows.
    /// </summary>
    public float roundScale;
    public float roundScaleV;
    public ImageFlags flags;
    /// <summary>
    /// Draw serial this image last took part in; it stops the Before/After recursion once it meets
    /// an image already stamped with the current serial.
    /// </summary>
    public int lastDrawSerial;
    /// <summary>
    /// Head of a singly linked list of deformations, applied in list order to GUI.matrix by
    /// ApplyDeformations.
    /// </summary>
    public DeformNode deformChain;
    /// <summary>
    /// Images drawn before and after this one with the same rect, each holding a reference taken by
    /// GetOrCreate and given back in OnZeroReferences.
    /// </summary>
    public Image beforeImage;
    public Image afterImage;
    /// <summary>
    /// Appended to the name to form the cache key of cache-keyed images, so one name can have a
    /// keyed and an unkeyed entry side by side.
    /// </summary>
    private const string CacheKeySuffix = "§3D";
    /// <summary>
    /// GUI.matrix saved by Draw before rotation or deformation and restored once the image is
    /// drawn; it is static, so nested draws overwrite it.
    /// </summary>
    private static Matrix4x4 savedGuiMatrix;
    /// <summary>
    /// UV rectangle handed to DrawQuad; Draw shrinks its width or height with MenuEntry.ScaleFactor
    /// so the texture is cropped instead of squashed.
    /// </summary>
    private static Rect quadUvRect = new Rect(0f, 0f, 1f, 1f);
    /// <summary>
    /// Live images by cache key; entries are added by GetOrCreate and removed by OnZeroReferences.
    /// </summary>
    public static Dictionary<string, Image> ImageCache = new Dictionary<string, Image>();
    /// <summary>
    /// Set of formats filled from supportedFormats; only key presence is ever checked, and the
    /// stored value is always true.
    /// </summary>
    public static Dictionary<TextureFormat, bool> textureFormatSupport = new Dictionary<TextureFormat, bool>();
    /// <summary>
    /// Formats that decide the default transparency: without a section a texture in one of these
    /// formats makes the image transparent, and with a section they set the default of the Opaque
    /// key.
    /// </summary>
    public static TextureFormat[] supportedFormats = new TextureFormat[] {
        TextureFormat.Alpha8,
        TextureFormat.ARGB4444,
        TextureFormat.RGBA32,
        TextureFormat.ARGB32,
        TextureFormat.DXT5,
        TextureFormat.RGBA4444,
        TextureFormat.BGRA32,
        TextureFormat.RGBAHalf,
        TextureFormat.RGBAFloat,
        TextureFormat.DXT5Crunched,
        TextureFormat.PVRTC_RGBA2,
        TextureFormat.PVRTC_RGBA4,
        TextureFormat.ETC2_RGBA1,
        TextureFormat.ETC2_RGBA8,
        TextureFormat.ASTC_RGBA_4x4,
        TextureFormat.ASTC_RGBA_5x5,
        TextureFormat.ASTC_RGBA_6x6,
        TextureFormat.ASTC_RGBA_8x8,
        TextureFormat.ASTC_RGBA_10x10,
        TextureFormat.ASTC_RGBA_12x12,
        TextureFormat.BC7,
    };
    /// <summary>
    /// Lookup table for DeformVertexes function names. ParamCount is the number of non-wave
    /// parameters, and wave entries add four more (base, amplitude, phase, frequency). A ParamCount
    /// of -1 means no node is appended, and the entry with a null name can never match a token.
    /// </summary>
    private static DeformEntry[] deformEntries = new DeformEntry[] {
        new DeformEntry{Func = DeformKind.None, Name = "None", ParamCount = -1, Wave = false, SetsDeformFlag = false},
        new DeformEntry{Func = DeformKind.Scale, Name = "Scale", ParamCount = 0, Wave = true, SetsDeformFlag = true},
        new DeformEntry{Func = DeformKind.Move, Name = "Move", ParamCount = 3, Wave = true, SetsDeformFlag = false},
        new DeformEntry{Func = DeformKind.Rotate, Name = "Rotate", ParamCount = 4, Wave = false, SetsDeformFlag = true},
        new DeformEntry{Func = DeformKind.RotateWave, Name = "RotateWave", ParamCount = 0, Wave = true, SetsDeformFlag = true},
        new DeformEntry{Func = DeformKind.None, Name = null, ParamCount = 0, Wave = false, SetsDeformFlag = false},
        new DeformEntry{Func = DeformKind.Skew, Name = "Skew", ParamCount = 2, Wave = true, SetsDeformFlag = true},
    };
    /// <summary>
    /// Time value for waves, rotations and scrolls, set by PrepareShaderState as game time modulo
    /// 900 plus the entry's offset; EvaluateWave, ApplyDeformations and GetTcModMatrix see the
    /// current time only after that call.
    /// </summary>
    private static float shaderTime;
    /// <summary>
    /// Must run once before any Image is built. RegisterSupportedFormats uses Dictionary.Add, which
    /// throws on a second call, and the constructor needs imagesIni.
    /// </summary>
    public static void InitShaderIds() {
        RegisterSupportedFormats();
        if (imagesIni == null) {
            imagesIni = new IniFile(@"Ini/Images.ini", true, false);
        }
        for (int i = 0; i < mainTexPropertyIds.Length; ++i) {
            string texName = "_Texture";
            string colorName = "_Color";
            // Stage 0 uses the standard names "_MainTex" and "_Color"; later stages get a 1-based
            // suffix, so i = 2 gives "_Texture3" and "_Color3".
            if (i > 0) {
                texName += (i + 1);
                colorName += (i + 1);
            } else {
                texName = "_MainTex";
            }
            mainTexPropertyIds[i] = Shader.PropertyToID(texName);
            colorPropertyIds[i] = Shader.PropertyToID(colorName);
        }
        MainTexId = Shader.PropertyToID("_MainTex");
        MetallicGlossMapId = Shader.PropertyToID("_MetallicGlossMap");
        defaultMaterial = Resources.Load("Menu/Materials/Blend") as Material;
    }
    private static void RegisterSupportedFormats() {
        foreach (TextureFormat format in supportedFormats) {
            textureFormatSupport.Add(format, true);
        }
    }
    /// <summary>
    /// Only membership counts, so any format outside supportedFormats reports false.
    /// </summary>
    public static bool IsSupportedFormat(TextureFormat format) {
        return textureFormatSupport.ContainsKey(format);
    }
    public override string ToString() {
        return ImageName ?? "--null--";
    }
    /// <summary>
    /// Leaves stages, material and name unset; OnZeroReferences checks stages for null, but drawing
    /// reads stages[0].
    /// </summary>
    public Image() {
    }
    /// <summary>
    /// The reference taken by Retain at the end of this constructor is the one the caller of
    /// GetOrCreate receives; the cache entry does not add one of its own.
    /// </summary>
    public Image(string name, bool warnIfMissing, bool cacheKeyed) {
        ImageName = name;
        if (cacheKeyed) {
            flags |= ImageFlags.CacheKeyed;
        }
        // Tries a section named exactly like the image first; failing that, the loop below tries
        // ever shorter path prefixes.
        IniFile.CSection section = imagesIni.GetOrigSection(name, false, false);
        string materialName;
        TextureWrapMode wrapMode;
        if (section == null) {
            // Walks up the path: for "a/b/c" it tries "a/b" and then "a". On a match, name becomes
            // the part after that slash ("c", or "b/c" for a match on "a"), and that remainder is
            // later used as the texture path.
            int slash = name.LastIndexOf("/");
            while (slash != -1) {
                section = imagesIni.GetOrigSection(name.Substring(0, slash), false, false);
                if (section != null) {
                    name = name.Substring(slash + 1);
                    break;
                }
                // A slash at index 0 leaves no shorter prefix to try, and LastIndexOf with a start
                // index of -1 must not be reached.
                if (slash == 0) {
                    break;
                }
                slash = name.LastIndexOf("/", (slash - 1));
            }
        }
        materialName = null;
        if (section != null) {
            string value = section.GetValue("Material", null, true);
            if (value != null && value.Length > 0) {
                materialName = value;
            }
        }
        // Vertical round values fall back to the horizontal ones, so a section with only RoundSize
        // = 8 gives 8 × 1 for both width and height.
        if (section != null) {
            roundSize = section.GetValueFloat("RoundSize", 0.0f, true);
            roundSizeV = section.GetValueFloat("RoundSizeV", roundSize, true);
            roundScale = section.GetValueFloat("RoundScale", 1.0f, true);
            roundScaleV = section.GetValueFloat("RoundScaleV", roundScale, true);
            ParseDeformVertexes(section.GetValue("DeformVertexes", null, true));
            // Counts consecutive TextureN keys from Texture2 up to MaxTextures and stops at the
            // first gap: with Texture2 and Texture3 present and Texture4 absent the image has 3
            // stages, even if Texture5 exists.
            int stageCount = 1;
            for (int textureNumber = 2; textureNumber <= MaxTextures; ++textureNumber) {
                if (section.GetValue("Texture" + textureNumber, null, true) == null) {
                    break;
                }
                ++stageCount;
            }
            stages = new Stage[stageCount];
        } else {
            stages = new Stage[1];
        }
        // -1 is a sentinel meaning no wrap mode chosen yet; it is not a TextureWrapMode member and
        // is replaced before being assigned to any texture.
        wrapMode = ((TextureWrapMode)(-1));
        // Without a section the single stage loads a texture named after the image itself, because
        // texturePath starts as name.
        for (int stageIndex = 0; stageIndex < stages.Length; ++stageIndex) {
            string texturePath = name;
            string stageTexturePath = null;
            Texture2D texture;
            if (section != null) {
                // Key for this stage: "Texture" for stage 0, "Texture2" for stage 1, and so on.
                string key = "Texture";
                if (stageIndex > 0) {
                    key += (stageIndex + 1);
                }
                string value = section.GetValue(key, null, true);
                if (value != null && value.Length > 0) {
                    // An optional Texture_Repeat or TextureN_Repeat integer picks the wrap mode
                    // directly; -1 (the default) leaves the choice to the TcMod rule below.
                    wrapMode = ((TextureWrapMode)section.GetValueInt(key + "_Repeat", -1, true));
                    // A value ending in '/' in a section named exactly like the image is stored as
                    // the stage's TexturePath, and no texture is loaded for this stage.
                    if (value[value.Length - 1] == '/' && ImageName == section.m_key) {
                        texturePath = null;
                        stageTexturePath = value;
                    } else {
                        texturePath = value;
                        // A trailing '/' marks a folder: the image's file name from
                        // ModFile.GetFileNameOnly is appended, and a bare "/" is replaced by that
                        // file name alone.
                        if (texturePath[texturePath.Length - 1] == '/') {
                            if (texturePath.Length > 1) {
                                texturePath += ModFile.GetFileNameOnly(name);
                            } else {
                                texturePath = ModFile.GetFileNameOnly(name);
                            }
                        }
                    }
                }
            }
            texture = null;
            if (texturePath != null) {
                // Three reserved names use Unity's built-in textures instead of loading a file;
                // they set UsesWhiteTexture so OnZeroReferences does not free the shared built-in
                // textures.
                if (texturePath.Equals("#invisible", StringComparison.OrdinalIgnoreCase)) {
                    texture = Texture2D.whiteTexture;
                    flags |= (ImageFlags.Invisible | ImageFlags.UsesWhiteTexture);
                } else if (texturePath.Equals("#white", StringComparison.OrdinalIgnoreCase)) {
                    texture = Texture2D.whiteTexture;
                    flags |= ImageFlags.UsesWhiteTexture;
                } else if (texturePath.Equals("#black", StringComparison.OrdinalIgnoreCase)) {
                    texture = Texture2D.blackTexture;
                    flags |= ImageFlags.UsesWhiteTexture;
                } else {
                    texturePath = ArtPath + texturePath;
                    texture = ModFile.LoadTexture(texturePath, true, false, true, false);
                    // LastTextureIsAsset describes the load just made, so it has to be read
                    // straight after LoadTexture.
                    if (ModFile.LastTextureIsAsset) {
                        flags |= ImageFlags.UsesLoadedTexture;
                    }
                }
                // A failed load still yields a usable white texture, so drawing never sees a null
                // stage-0 texture coming from this path; the warning is optional.
                if (texture == null) {
                    texture = Texture2D.whiteTexture;
                    flags |= ImageFlags.UsesWhiteTexture;
                    if (warnIfMissing) {
                        Debug.LogWarningFormat("Can't load texture '{0}' for Image '{1}'{2}", texturePath, ImageName, MenuItem.DescribeLocation());
                    }
                }
            }
            stages[stageIndex] = new Stage(ImageName, stageTexturePath, texture, section, stageIndex);
            // Wrap mode is set only on textures this image loaded as files. Because the flags are
            // image-wide, once any stage set UsesWhiteTexture or UsesLoadedTexture this step is
            // skipped for the later stages too.
            if (!HasFlag(ImageFlags.UsesWhiteTexture | ImageFlags.UsesLoadedTexture) && texture != null) {
                Stage.TcModOp[] tcMods = stages[stageIndex].TcMods;
                // When no _Repeat key chose a mode, a stage with TcMods gets Repeat if any of them
                // is Scroll (a scrolled texture has to tile), and Clamp otherwise; a stage without
                // TcMods gets Clamp.
                if (tcMods != null && ((int)wrapMode == (-1))) {
                    wrapMode = TextureWrapMode.Clamp;
                    for (int w = 0; w < tcMods.Length; ++w) {
                        if (tcMods[w].Function == Stage.TcModKind.Scroll) {
                            wrapMode = TextureWrapMode.Repeat;
                            break;
                        }
                    }
                } else if ((int)wrapMode == (-1)) {
                    wrapMode = TextureWrapMode.Clamp;
                }
                texture.wrapMode = wrapMode;
            }
        }
        // An explicit Material key names an asset under Resources "Menu/Materials/"; without one,
        // material starts as null and may be chosen automatically below.
        material = materialName != null ? Resources.Load("Menu/Materials/" + materialName) as Material : null;
        if (material == null) {
            if (materialName != null) {
                Debug.LogWarningFormat("Can't load material '{0}' for Image '{1}'", materialName, ImageName);
            }
            // Sets Transparent when stage 0 has no texture. Without a section it also sets
            // Transparent when the texture format is in supportedFormats. With a section it sets
            // Transparent when the Opaque key is false, and Opaque defaults to true only for
            // formats outside supportedFormats.
            if (stages[0].Texture == null || ((section == null && IsSupportedFormat(stages[0].Texture.format)) || (section != null && !section.GetValue("Opaque", !IsSupportedFormat(stages[0].Texture.format))))) {
                flags |= ImageFlags.Transparent;
            }
            // Multi-stage or TcMod images need a shader that handles the extra textures and the
            // texture matrix, so a name is built from the transparency and the stage count: a
            // transparent 3-stage image asks for "BlendBlendBlend", an opaque 2-stage one for
            // "OpaqueBlend".
            if (stages.Length > 1 || stages[0].TcMods != null) {
                materialName = HasFlag(ImageFlags.Transparent) ? "Blend" : "Opaque";
                for (int x = 1; x < stages.Length; ++x) {
                    materialName += "Blend";
                }
                material = Resources.Load("Menu/Materials/" + materialName) as Material;
            }
            if (material == null && materialName != null) {
                Debug.LogWarningFormat("Can't load auto-material '{0}' for Image '{1}'", materialName, ImageName);
            }
        } else if (material.shader.renderQueue >= 3000) {
            flags |= ImageFlags.Transparent;
        }
        if (section != null) {
            // Before and After are names of other images, fetched through GetOrCreate so they are
            // shared and reference-counted like any other image.
            string linked = section.GetValue("Before", null, true);
            if (linked != null) {
                beforeImage = GetOrCreate(linked, true, false);
            }
            linked = section.GetValue("After", null, true);
            if (linked != null) {
                afterImage = GetOrCreate(linked, true, false);
            }
        }
        Retain();
    }
    /// <summary>
    /// Frees the stage textures, gives back the references on linked images and removes the cache
    /// entry under the same key GetOrCreate used.
    /// </summary>
    public override void OnZeroReferences() {
        if (stages != null) {
            for (int i = 0; i < stages.Length; ++i) {
                if (stages[i].Texture != null) {
                    // When the image-wide UsesWhiteTexture flag is set, every stage's reference is
                    // only cleared, not passed to GameUtils.Free; otherwise UsesLoadedTexture is
                    // passed on to GameUtils.Free.
                    if (HasFlag(ImageFlags.UsesWhiteTexture)) {
                        stages[i].Texture = null;
                    } else {
                        GameUtils.Free(ref stages[i].Texture, HasFlag(ImageFlags.UsesLoadedTexture));
                    }
                }
            }
            stages = null;
        }
        if (beforeImage != null) {
            beforeImage.Release();
            beforeImage = null;
        }
        if (afterImage != null) {
            afterImage.Release();
            afterImage = null;
        }
        // Rebuilds the cache key exactly as GetOrCreate does; with a different suffix rule the
        // entry would stay in ImageCache after its image is gone.
        string key = ImageName;
        if (HasFlag(ImageFlags.CacheKeyed)) {
            key += CacheKeySuffix;
        }
        ImageCache.Remove(key);
    }
    /// <summary>
    /// Draw picks nine-slice rendering only when this is true.
    /// </summary>
    public bool HasRoundSize() {
        return (roundSize != 0.0f);
    }
    /// <summary>
    /// On-screen corner width before GUI scaling, e.g. roundSize 8 with roundScale 2 gives 16.
    /// </summary>
    public float GetRoundWidth() {
        return (roundSize * roundScale);
    }
    public float GetRoundHeight() {
        return (roundSizeV * roundScaleV);
    }
    public bool HasFlag(ImageFlags flag) {
        return (flags & flag) != 0;
    }
    /// <summary>
    /// A cache hit adds a reference for the new caller; a miss builds the image, whose constructor
    /// already took that reference, and stores it under name, or under name plus CacheKeySuffix
    /// when cacheKeyed is set.
    /// </summary>
    public static Image GetOrCreate(string name, bool warnIfMissing = true, bool cacheKeyed = false) {
        Image image;
        string key = name;
        if (cacheKeyed) {
            key += CacheKeySuffix;
        }
        if (ImageCache.TryGetValue(key, out image)) {
            image.Retain();
            return image;
        }
        image = new Image(name, warnIfMissing, cacheKeyed);
        ImageCache.Add(key, image);
        return image;
    }
    /// <summary>
    /// Reads the next token of definition from pos, advancing pos, and matches it
    /// case-insensitively. An empty or unknown token logs a warning and returns Invalid, and every
    /// caller then disables the entry that wanted a wave.
    /// </summary>
    private static WaveKind ParseWaveKind(string definition, ref int pos, string imageName) {
        string token = GameUtils.ReadToken(definition, ref pos, true, false);
        if (token.Equals("Sin", StringComparison.OrdinalIgnoreCase)) {
            return WaveKind.Sin;
        }
        if (token.Equals("Triangle", StringComparison.OrdinalIgnoreCase)) {
            return WaveKind.Triangle;
        }
        if (token.Equals("Square", StringComparison.OrdinalIgnoreCase)) {
            return WaveKind.Square;
        }
        if (token.Equals("Sawtooth", StringComparison.OrdinalIgnoreCase)) {
            return WaveKind.Sawtooth;
        }
        if (token.Equals("InverseSawtooth", StringComparison.OrdinalIgnoreCase)) {
            return WaveKind.InverseSawtooth;
        }
        if (token.Length == 0) {
            Debug.LogWarningFormat("Warning: no Wave function specified in '{0}' (of Image '{1}')\n", definition, imageName);
        } else {
            Debug.LogWarningFormat("Warning: '{0}' is not a recognized Wave function (in '{1}' of Image '{2}')\n", token, definition, imageName);
        }
        return WaveKind.Invalid;
    }
    /// <summary>
    /// Parses ';'-separated deformations, each a function name followed by its parameters; "Move
    /// Sin 0 5 0 1 1 0 0" is a Sin wave with base 0, amplitude 5, phase 0 and frequency 1, moving
    /// along (1, 0, 0). Each valid part is appended to deformChain, so calling this again extends
    /// the chain.
    /// </summary>
    public void ParseDeformVertexes(string definition) {
        if (definition == null) {
            return;
        }
        string[] parts = GameUtils.SplitOn(definition, ';');
        for (int j = 0; j < parts.Length; ++j) {
            int k;
            int paramCount;
            int pos = 0;
            definition = parts[j];
            string token = GameUtils.ReadToken(definition, ref pos, true, false);
            // An empty part stops the whole parse, so the parts after it are never read.
            if (token.Length == 0) {
                Debug.LogWarningFormat("Warning: no Function specified after DeformVertex of Image '{0}')\n", ImageName);
                return;
            }
            DeformNode node = new DeformNode();
            // paramCount stays -1 unless a name matches; a -1 at the end means no node is appended
            // for this part.
            for (paramCount = -1, k = 0; k < deformEntries.Length; ++k) {
                if (token.Equals(deformEntries[k].Name, StringComparison.OrdinalIgnoreCase)) {
                    node.Function = deformEntries[k].Func;
                    paramCount = deformEntries[k].ParamCount;
                    // DeformsVertexes is set as soon as the name matches, before the wave token is
                    // checked.
                    if (deformEntries[k].SetsDeformFlag) {
                        flags |= ImageFlags.DeformsVertexes;
                    }
                    if (!deformEntries[k].Wave) {
                        break;
                    }
                    // Wave functions read the wave kind right after the name and take four wave
                    // parameters in front of their own, e.g. Move takes 3 + 4 = 7 numbers.
                    paramCount += 4;
                    node.WaveFunc = ParseWaveKind(definition, ref pos, ImageName);
                    if (node.WaveFunc != WaveKind.Invalid) {
                        break;
                    }
                    // An invalid wave voids the node: function None and paramCount -1, so it is
                    // never added.
                    node.Function = DeformKind.None;
                    paramCount = -1;
                    break;
                }
            }
            if (k == deformEntries.Length) {
                Debug.LogWarningFormat("Warning: '{0}' is not a recognized DeformVertex function (of Image '{1}')\n", token, ImageName);
            } else if (deformChain != null && node.Function == DeformKind.None) {
                Debug.LogWarningFormat("Warning: DeformVertex function '{0}' must be used alone (of Image '{1}')\n", deformEntries[k].Name, ImageName);
                paramCount = -1;
            }
            if (paramCount >= 0) {
                // The array is allocated at full size before reading, so when tokens run out the
                // remaining parameters stay 0 and ApplyDeformations can still index every slot.
                node.Params = new float[paramCount];
                for (k = 0; k < paramCount; ++k) {
                    token = GameUtils.ReadToken(definition, ref pos, true, false);
                    if (token.Length == 0) {
                        Debug.LogWarningFormat("Warning: not enough parameters specified for DeformVertex function (of Image '{0}') (found: {1:D}; needed: {2:D})\n", ImageName, k, paramCount);
                        break;
                    }
                    if (!MathUtils.TryParseFloat(token, out node.Params[k])) {
                        Debug.LogWarningFormat("Warning: wrong parameter format for '{0}' specified for DeformVertex function (of Image '{1}') (found: {2:D}; needed: {3:D})\n", token, ImageName, k, paramCount);
                    }
                }
                // Appends at the tail so the chain keeps the order written in the INI; order
                // matters because each node multiplies into GUI.matrix after the previous one.
                if (deformChain != null) {
                    DeformNode last = deformChain;
                    while (true) {
                        if (last.Next == null) {
                            last.Next = node;
                            break;
                        }
                        last = last.Next;
                    }
                } else {
                    deformChain = node;
                }
            }
        }
    }
    public Texture2D GetTexture() {
        return stages[0].Texture;
    }
    public void SetTexture(Texture2D texture) {
        stages[0].Texture = texture;
    }
    public void Draw(Rect rect, bool useFontColor = false) {
        // The font's image colour is used only on request; otherwise the image is drawn untinted.
        Draw(rect, useFontColor ? GuiManager.m_Font.ImageColor : Color.white);
    }
    public void Draw(Rect rect, MenuEntry entry) {
        Draw(rect, GuiManager.m_Font.ImageColor, entry);
    }
    /// <summary>
    /// Swaps mat in as the image's material just long enough for PrepareShaderState to write stage
    /// textures, colours and the texture matrix into it, then stores the final stage-0 colour as
    /// mat.color; nothing is drawn here.
    /// </summary>
    public void DrawWithMaterial(Material mat, Color color, MenuEntry entry = null) {
        Material previous = material;
        material = mat;
        PrepareShaderState(ref color, entry);
        material = previous;
        mat.color = color;
    }
    /// <summary>
    /// Evaluates every stage's colour generators and texture modifiers for the current time and
    /// writes them to the material, or writes only the texture matrix to defaultMaterial when the
    /// image has none. color comes back as the final stage-0 colour, which Draw then uses for the
    /// quad.
    /// </summary>
    public void PrepareShaderState(ref Color color, MenuEntry entry = null) {
        // Game time is wrapped at 900 so the float stays small enough for smooth waves; the entry
        // offset lets items sharing one image animate out of step.
        shaderTime = (float)(GameUtils.GameTime % 900d);
        if (entry != null) {
            shaderTime += entry.ShaderTimeOffset;
        }
        // Captured before any generator changes color, so Entity in every stage sees the caller's
        // colour.
        entityColor = color;
        if (material != null) {
            // Converted to gamma space first, and later stage colours are converted with .gamma
            // too, before the generators run on stage 0.
            color = color.gamma;
            stages[0].ApplyRgbGen(ref color);
            stages[0].ApplyAlphaGen(ref color);
            Matrix4x4 texMatrix = Matrix4x4.zero;
            stages[0].GetTcModMatrix(0, ref texMatrix);
            Color stageColor = color;
            // Stages after the first start from white, not the caller's colour, so only generators
            // such as Entity or Prev bring the caller's colour into them; prevStageColor holds the
            // colour of the stage just before.
            for (int k = 1; k < stages.Length; ++k) {
                prevStageColor = stageColor;
                stageColor = Color.white;
                stages[k].ApplyRgbGen(ref stageColor);
                stages[k].ApplyAlphaGen(ref stageColor);
                material.SetTexture(mainTexPropertyIds[k], stages[k].Texture);
                material.SetColor(colorPropertyIds[k], stageColor.gamma);
                stages[k].GetTcModMatrix(k, ref texMatrix);
                // Two stages share one 4x4 matrix: GetTcModMatrix writes even stages into rows 0–1
                // and odd stages into rows 2–3. After each odd stage the pair is complete, and it
                // is sent as _TextureMatrix only for stages 0 and 1 (k = 1), then cleared if more
                // stages follow.
                if ((k & 1) == 1) {
                    if (k < 2) {
                        material.SetMatrix("_TextureMatrix", texMatrix);
                    }
                    if (k < stages.Length - 1) {
                        texMatrix = Matrix4x4.zero;
                    }
                }
            }
            // A single-stage image never enters the loop, so its stage-0 matrix is sent here; with
            // 2 stages the loop already sent it, and with 3 or more this does not run.
            if ((stages.Length & 1) == 1 && stages.Length <= 2) {
                material.SetMatrix("_TextureMatrix", texMatrix);
            }
        } else {
            // Without a material the colour skips the gamma conversion and only stage 0 is
            // evaluated.
            stages[0].ApplyRgbGen(ref color);
            stages[0].ApplyAlphaGen(ref color);
            Matrix4x4 texMatrix = Matrix4x4.zero;
            stages[0].GetTcModMatrix(0, ref texMatrix);
            defaultMaterial.SetMatrix("_TextureMatrix", texMatrix);
        }
    }
    /// <summary>
    /// Draws the Before image, this image, then the After image. nested marks calls made from a
    /// linked image's Draw, which may follow a link only if this image has not already been stamped
    /// with the current serial, so cyclic Before/After links end.
    /// </summary>
    public void Draw(Rect rect, Color color, MenuEntry entry = null, bool nested = false) {
        // Kept because rect and color are changed below, while the After image has to receive the
        // caller's values.
        Rect originalRect = rect;
        Color originalColor = color;
        bool restoreMatrix = false;
        if (beforeImage != null) {
            if (!nested) {
                lastDrawSerial = ++drawSerialCounter;
                beforeImage.Draw(rect, color, entry, true);
            } else if (lastDrawSerial != drawSerialCounter) {
                lastDrawSerial = drawSerialCounter;
                beforeImage.Draw(rect, color, entry, true);
            }
        }
        PrepareShaderState(ref color, entry);
        // Nine-slicing needs room for two corners plus a little middle: with roundSizeV 8 and
        // roundScaleV 1 the rect must be taller than 15.6.
        bool nineSlice = HasRoundSize() && Mathf.Abs(rect.height) > GetRoundHeight() * 1.95f;
        if (!nineSlice && entry != null) {
            // The clamped factor is written back to the shared static. With 0.5, a clickable
            // 200-wide rect becomes 100 wide and its UV width 0.5, so only the left half of the
            // texture shows.
            MenuEntry.ScaleFactor = Mathf.Clamp01(MenuEntry.ScaleFactor);
            if ((entry.Flags & MenuEntry.MenuFlags.Clickable) != 0) {
                rect.width *= MenuEntry.ScaleFactor;
                quadUvRect.width = MenuEntry.ScaleFactor;
            } else {
                quadUvRect.width = 1f;
            }
            if ((entry.Flags & MenuEntry.MenuFlags.Draggable) != 0) {
                rect.height *= MenuEntry.ScaleFactor;
                quadUvRect.height = MenuEntry.ScaleFactor;
            } else {
                quadUvRect.height = 1f;
            }
        }
        // Rotation alters GUI.matrix, so the current matrix is saved first and restored after
        // drawing.
        if (entry != null && entry.Rotation != 0f) {
            restoreMatrix = true;
            savedGuiMatrix = GUI.matrix;
            GuiManager.RotateGui(entry.Rotation, rect.position + entry.ContentSize);
        }
        // Deformations also alter GUI.matrix; the save is skipped when rotation already saved the
        // untouched matrix, since saving again would keep the rotated one.
        if (deformChain != null) {
            if (!restoreMatrix) {
                restoreMatrix = true;
                savedGuiMatrix = GUI.matrix;
            }
            ApplyDeformations(rect.center);
        }
        // Pixel snapping is used only when GUI.matrix is untouched and the current screen is
        // scaled, since rounding a rotated or deformed quad's edges would not line up with pixels.
        bool snap = !restoreMatrix && !GuiManager.m_CurrentScreen.IsUnscaled;
        if (nineSlice) {
            // Halved because DrawQuad doubles mat.color, so the two cancel and the caller's colour
            // arrives unchanged.
            color *= 0.5f;
            DrawNineSlice(rect, color, snap);
        } else if (entry == null) {
            if (material == null) {
                GUI.color = color;
                GUI.DrawTexture(GuiManager.ToGuiRect(rect), GetTexture(), ScaleMode.StretchToFill, HasFlag(ImageFlags.Transparent));
            } else {
                material.SetColor(colorPropertyIds[0], color);
                Graphics.DrawTexture(GuiManager.ToGuiRect(rect), GetTexture(), material);
            }
        } else {
            // Both branches halve for the doubling done by DrawQuad.
            if (material == null) {
                color *= 0.5f;
            } else {
                color *= 0.5f;
            }
            DrawQuad(GuiManager.ToGuiRect(rect), GetTexture(), quadUvRect, color, material, snap);
        }
        if (restoreMatrix) {
            GUI.matrix = savedGuiMatrix;
        }
        // Uses the rect and colour as passed in, so the After image is not affected by the
        // cropping or generators applied to this one.
        if (afterImage != null) {
            if (!nested) {
                lastDrawSerial = ++drawSerialCounter;
                afterImage.Draw(originalRect, originalColor, entry, true);
            } else if (lastDrawSerial != drawSerialCounter) {
                lastDrawSerial = drawSerialCounter;
                afterImage.Draw(originalRect, originalColor, entry, true);
            }
        }
    }
    /// <summary>
    /// Draws a 3×3 grid: corners keep their scaled size, edges stretch along one axis and the
    /// middle along both. With a 64-pixel texture and roundSize 16 the corner UV is 0.25 and the
    /// middle UV 0.5; a 200-wide rect with 16-wide corners gets a 168-wide middle.
    /// </summary>
    public void DrawNineSlice(Rect rect, Color color, bool snap) {
        Texture2D texture = GetTexture();
        Rect dest = new Rect();
        Rect uv = new Rect();
        float cornerWidth = GuiManager.ScaleXIfScaled(roundSize * roundScale);
        float cornerHeight = GuiManager.ScaleYIfScaled(roundSizeV * roundScaleV);
        // Corner UV size is the corner's share of the texture, which is why roundSize is in
        // texture pixels.
        float uvCornerWidth = roundSize / texture.width;
        float uvCornerHeight = roundSizeV / texture.height;
        rect.x = GuiManager.ProjectX(rect.x);
        rect.width = GuiManager.ScaleXIfScaled(rect.width);
        rect.height = GuiManager.ScaleYIfScaled(rect.height);
        dest.y = GuiManager.ProjectY(rect.y);
        // Rows are laid out top-down on screen while V runs bottom-up, so V starts at 1 and each
        // row's height is subtracted before its quads are drawn.
        uv.y = 1f;
        if (material != null) {
            material.color = color;
        }
        // Row heights: corner, the remaining middle height, then corner again; the same scheme is
        // used for the columns below.
        for (int p = 0; p < 3; ++p) {
            switch (p) {
            case 0: {
                    dest.height = cornerHeight;
                    uv.height = uvCornerHeight;
                    break;
                }
            case 1: {
                    dest.height = rect.height - 2f * cornerHeight;
                    uv.height = 1f - 2f * uvCornerHeight;
                    break;
                }
            case 2: {
                    dest.height = cornerHeight;
                    uv.height = uvCornerHeight;
                    break;
                }
            }
            uv.y -= uv.height;
            // Rows or columns no more than 0.1 in size are skipped but still advance the position,
            // which drops the middle when the rect is barely two corners tall or wide.
            if (Mathf.Abs(dest.height) > 0.1f) {
                dest.x = rect.x;
                uv.x = 0f;
                for (int q = 0; q < 3; ++q) {
                    switch (q) {
                    case 0: {
                            dest.width = cornerWidth;
                            uv.width = uvCornerWidth;
                            break;
                        }
                    case 1: {
                            dest.width = rect.width - 2f * cornerWidth;
                            uv.width = 1f - 2f * uvCornerWidth;
                            break;
                        }
                    case 2: {
                            dest.width = cornerWidth;
                            uv.width = uvCornerWidth;
                            break;
                        }
                    }
                    if (Mathf.Abs(dest.width) > 0.1f) {
                        DrawQuad(dest, texture, uv, color, material, snap);
                    }
                    dest.x += dest.width;
                    uv.x += uv.width;
                }
            }
            dest.y += dest.height;
        }
        // material.color is reset to white after being set to the tint above, and DrawQuad
        // overwrites it for every quad anyway.
        if (material != null) {
            material.color = Color.white;
        }
    }
    /// <summary>
    /// Applies each node to GUI.matrix in chain order around pivot, which is the rect centre in GUI
    /// coordinates; Draw saves and later restores the matrix. Wave parameters are read as base,
    /// amplitude, phase and frequency in Params[0..3].
    /// </summary>
    public void ApplyDeformations(Vector2 pivot) {
        pivot = GuiManager.ToGuiPoint(pivot);
        DeformNode node;
        for (node = deformChain; node != null; node = node.Next) {
            Vector3 offset = Vector3.zero;
            DeformKind kind = node.Function;
            switch (kind) {
            case DeformKind.None:
                continue;
            case DeformKind.Scale: {
                    // A uniform scale factor that follows the wave, e.g. base 1 and amplitude 0.2
                    // pulses the image between 1× and 1.2×.
                    float scale = EvaluateWave(node.WaveFunc, node.Params[2], node.Params[3], node.Params[0], node.Params[1]);
                    GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), pivot);
                    continue;
                }
            case DeformKind.Move: {
                    float amount = EvaluateWave(node.WaveFunc, node.Params[2], node.Params[3], node.Params[0], node.Params[1]);
                    // The wave value scales the direction in Params[4..6], so with direction (1,
                    // 0, 0) and wave value 5 the image moves 5 units right.
                    offset = new Vector3(amount * node.Params[4], amount * node.Params[5], amount * node.Params[6]);
                    // Later nodes in the chain use the pivot shifted by the unscaled offset, while
                    // the translation itself is converted to screen scale.
                    pivot.x -= offset.x;
                    pivot.y -= offset.y;
                    offset.x = GuiManager.ScaleXIfScaled(offset.x);
                    offset.y = GuiManager.ScaleYIfScaled(offset.y);
                    GUI.matrix *= Matrix4x4.Translate(offset);
                    continue;
                }
            case DeformKind.RotateWave: {
                    float angle = EvaluateWave(node.WaveFunc, node.Params[2], node.Params[3], node.Params[0], node.Params[1]);
                    GUIUtility.RotateAroundPivot(angle, pivot);
                    continue;
                }
            case DeformKind.Rotate: {
                    // Constant spin: Params[0] is degrees per unit of shader time, so 90 gives a
                    // quarter turn per unit; Params[1..3] are read but not used.
                    float angle = shaderTime * node.Params[0];
                    GUIUtility.RotateAroundPivot(angle, pivot);
                    continue;
                }
            case DeformKind.Skew: {
                    float amount = EvaluateWave(node.WaveFunc, node.Params[2], node.Params[3], node.Params[0], node.Params[1]);
                    float skewX = node.Params[4];
                    float skewY = node.Params[5];
                    Matrix4x4 skew = Matrix4x4.identity;
                    skew.m01 = skewX * amount;
                    skew.m10 = skewY * amount;
                    // Shear about the pivot: the pivot is moved to the origin, sheared and moved
                    // back. With skewX 0.2 and wave value 1, a point 10 below the pivot moves 2 to
                    // the right.
                    GUI.matrix *= Matrix4x4.Translate(pivot) * skew * Matrix4x4.Translate(-pivot);
                    continue;
                }
            default: {
                    continue;
                }
            }
        }
    }
    /// <summary>
    /// Returns baseValue + amplitude × a waveform in 0..1 whose phase is (phase + shaderTime ×
    /// frequency) in cycles. Callers pass INI Params in the order base, amplitude, phase,
    /// frequency.
    /// </summary>
    public static float EvaluateWave(WaveKind wave, float phase, float frequency, float baseValue, float amplitude) {
        // Wrapped into one cycle first: '%' below keeps the sign, so a negative phase would leave the range.
        float cycles = phase + shaderTime * frequency;
        // The fractional part of cycles scaled to radians, e.g. 2.25 cycles becomes 0.25 × 2π =
        // π/2.
        float angle = (cycles - Mathf.Floor(cycles)) * MathUtils.TwoPi;
        float value = 0f;
        switch (wave) {
        case WaveKind.Sin: {
                // Shifted by -π/2 so the wave starts at 0 at angle 0 and peaks at 1 at angle π,
                // the same start as the other waves.
                value = (Mathf.Sin(angle - MathUtils.HalfPi) + 1f) * 0.5f;
                break;
            }
        case WaveKind.Triangle: {
                angle %= MathUtils.TwoPi;
                // Rises from 0 to 1 over the first half cycle and falls back over the second, so
                // π/2 and 3π/2 both give 0.5.
                value = angle < Mathf.PI ? angle / Mathf.PI : (1f - (angle - Mathf.PI) / Mathf.PI);
                break;
            }
        case WaveKind.Square: {
                angle %= MathUtils.TwoPi;
                // 0 for the first half of the cycle and 1 for the second.
                value = angle < Mathf.PI ? 0f : 1f;
                break;
            }
        case WaveKind.Sawtooth: {
                // Ramps from 0 to just under 1 across the cycle; InverseSawtooth below ramps down
                // from 1.
                value = (angle % MathUtils.TwoPi) / MathUtils.TwoPi;
                break;
            }
        case WaveKind.InverseSawtooth: {
                value = 1f - ((angle % MathUtils.TwoPi) / MathUtils.TwoPi);
                break;
            }
        default: {
                // Invalid or Reserved waves leave value at 0, so if the assert returns the result
                // is just baseValue.
                CAssert.Check(false, "");
                break;
            }
        }
        return (value * amplitude + baseValue);
    }
    /// <summary>
    /// Draws one textured quad with GL immediate mode in GUI pixel coordinates, honouring
    /// GUI.matrix. The material's colour is set to twice color, so callers pass half the wanted
    /// tint.
    /// </summary>
    public static void DrawQuad(Rect screenRect, Texture texture, Rect uvRect, Color color, Material mat, bool snapToPixels = false) {
        if (mat == null) {
            mat = defaultMaterial;
        }
        // Rounds both edges and derives the size from them so neighbouring quads meet exactly: x
        // 10.4 and width 20.3 (right edge 30.7) become x 10 and width 21.
        if (snapToPixels) {
            float xMax = screenRect.xMax;
            screenRect.x = Mathf.Round(screenRect.x);
            screenRect.width = Mathf.Round(xMax) - screenRect.x;
            float yMax = screenRect.yMax;
            screenRect.y = Mathf.Round(screenRect.y);
            screenRect.height = Mathf.Round(yMax) - screenRect.y;
        }
        mat.SetTexture(mainTexPropertyIds[0], texture);
        // Doubled so that a 0.5 tint, which callers pass for "unchanged", gives a multiplier of 1;
        // it also lets a colour brighten the texture up to 2×.
        mat.color = color * 2f;
        GL.PushMatrix();
        mat.SetPass(0);
        GL.Color(Color.white);
        // LoadOrtho gives a 0..1 space with y up; the projection divides by the screen size and
        // flips y (y' = 1 − y/height), so GUI pixel coordinates can be used directly, and
        // GUI.matrix is applied before that projection.
        GL.LoadOrtho();
        Matrix4x4 projection = Matrix4x4.identity;
        projection.m00 = 1f / Screen.width;
        projection.m11 = -1f / Screen.height;
        projection.m13 = 1f;
        GL.MultMatrix(projection * GUI.matrix);
        GL.Begin(GL.QUADS);
        // Top screen edge gets the top of the UV rect (yMax) because V grows upward while GUI y
        // grows downward.
        GL.TexCoord2(uvRect.x, uvRect.yMax);
        GL.Vertex3(screenRect.x, screenRect.y, 0f);
        GL.TexCoord2(uvRect.xMax, uvRect.yMax);
        GL.Vertex3(screenRect.xMax, screenRect.y, 0f);
        GL.TexCoord2(uvRect.xMax, uvRect.y);
        GL.Vertex3(screenRect.xMax, screenRect.yMax, 0f);
        GL.TexCoord2(uvRect.x, uvRect.y);
        GL.Vertex3(screenRect.x, screenRect.yMax, 0f);
        GL.End();
        GL.PopMatrix();
    }
    /// <summary>
    /// Per-image state bits: Transparent and Invisible describe rendering, DeformsVertexes is set
    /// while parsing, UsesWhiteTexture and UsesLoadedTexture steer wrap-mode setting and freeing,
    /// and CacheKeyed picks the cache-key form.
    /// </summary>
    [Flags]
    public enum ImageFlags {
        Transparent = (0x1 << 0),
        Invisible = (0x1 << 1),
        Reserved4 = (0x1 << 2),
        Reserved8 = (0x1 << 3),
        Reserved16 = (0x1 << 4),
        Reserved32 = (0x1 << 5),
        Reserved64 = (0x1 << 6),
        Reserved128 = (0x1 << 7),
        Reserved256 = (0x1 << 8),
        DeformsVertexes = (0x1 << 9),
        UsesWhiteTexture = (0x1 << 10),
        UsesLoadedTexture = (0x1 << 11),
        CacheKeyed = (0x1 << 12),
    }
    /// <summary>
    /// Waveforms for EvaluateWave; Invalid is what ParseWaveKind returns on a bad token, and
    /// callers treat it as "disable this entry".
    /// </summary>
    public enum WaveKind {
        Invalid,
        Sin,
        Triangle,
        Square,
        Sawtooth,
        InverseSawtooth,
        Reserved,
    }
    /// <summary>
    /// Kinds of node in deformChain; None nodes are skipped by ApplyDeformations.
    /// </summary>
    public enum DeformKind {
        None,
        Scale,
        Move,
        RotateWave,
        Rotate,
        Skew,
    }
    /// <summary>
    /// Channels for colour generators, in the same order as colorGenKeys; Count sizes ColorGens and
    /// bounds the parse loop, and Red..Blue minus one give the Color indices 0..2.
    /// </summary>
    public enum ColorChannel {
        Rgb,
        Red,
        Green,
        Blue,
        Alpha,
        Count,
    }
    /// <summary>
    /// Colour generator functions; Default is what a generator keeps when its wave failed to parse,
    /// and the Apply methods leave the colour alone for it.
    /// </summary>
    public enum StageFuncKind {
        Default,
        Identity,
        Wave2,
        Entity,
        OneMinusEntity,
        Prev,
        Fixed,
    }
    private class DeformEntry {
        public DeformKind Func;
        public string Name;
        public int ParamCount;
        public bool Wave;
        public bool SetsDeformFlag;
    }
    /// <summary>
    /// One deformation in the chain; Params holds the wave's four numbers first (base, amplitude,
    /// phase, frequency) and then the function's own.
    /// </summary>
    public class DeformNode {
        public DeformNode Next;
        public DeformKind Function;
        public WaveKind WaveFunc;
        public float[] Params;
    }
    /// <summary>
    /// One texture layer of an image: its texture plus optional colour generators and
    /// texture-coordinate modifiers, read from keys with a stage suffix ("RgbGen2", "TcMod2" for
    /// stage 1).
    /// </summary>
    public class Stage {
        public Texture2D Texture;
        public string TexturePath;
        public ColorGen[] ColorGens;
        public TcModOp[] TcMods;
        /// <summary>
        /// Without a section nothing is parsed, so ColorGens and TcMods stay null and the Apply and
        /// GetTcModMatrix methods fall back to the unchanged colour and the identity matrix.
        /// </summary>
        public Stage(string imageName, string texturePath, Texture2D texture, IniFile.CSection section, int stageIndex = 0) {
            Texture = texture;
            TexturePath = texturePath;
            if (section != null) {
                for (ColorChannel channel = ColorChannel.Rgb; channel < ColorChannel.Count; channel = channel + 1) {
                    ParseColorGen(imageName, section, stageIndex, channel);
                }
                string key = "TcMod";
                if (stageIndex > 0) {
                    key += (stageIndex + 1);
                }
                ParseTcMods(imageName, section.GetValue(key, null, true), stageIndex);
            }
        }
        /// <summary>
        /// Reads one generator such as "RgbGen Wave Sin 0 1 0 0.5" (a wave with base 0, amplitude
        /// 1, phase 0, frequency 0.5) or "AlphaGen Fixed 0.5", for one channel of this stage.
        /// </summary>
        private void ParseColorGen(string imageName, IniFile.CSection section, int stageIndex, ColorChannel channel) {
            string genName = colorGenKeys[(int)channel];
            string key = genName;
            if (stageIndex > 0) {
                key += (stageIndex + 1);
            }
            string value = section.GetValue(key, null, true);
            if (value == null) {
                return;
            }
            int pos = 0;
            string token = GameUtils.ReadToken(value, ref pos, true, false);
            if (token.Length == 0) {
                Debug.LogWarningFormat("Warning: no func specified after {0} (in Stage {1:D} of Image '{2}')\n", genName, stageIndex + 1, imageName);
                return;
            }
            // Allocated on the first generator found; channels with no key keep a null slot, which
            // the Apply methods skip.
            if (ColorGens == null) {
                ColorGens = new ColorGen[(int)ColorChannel.Count];
            }
            // Stored before the name is checked, so an unknown name still leaves a generator in
            // the slot, with function Default.
            ColorGen state = ColorGens[(int)channel] = new ColorGen();
            int paramCount = -1;
            int o;
            for (o = 0; o < colorGenEntries.Length; ++o) {
                if (token.Equals(colorGenEntries[o].Name, StringComparison.OrdinalIgnoreCase)) {
                    state.Function = colorGenEntries[o].Func;
                    paramCount = colorGenEntries[o].ParamCount;
                    if (!colorGenEntries[o].Wave) {
                        break;
                    }
                    state.WaveFunc = Image.ParseWaveKind(value, ref pos, imageName);
                    if (state.WaveFunc != WaveKind.Invalid) {
                        break;
                    }
                    state.Function = StageFuncKind.Default;
                    paramCount = -1;
                    break;
                }
            }
            if (o == colorGenEntries.Length) {
                Debug.LogWarningFormat("Warning: '{0}' is not a recognized {1} func (in Stage {2:D} of Image '{3}')\n", token, genName, stageIndex + 1, imageName);
            } else if (state.Function == StageFuncKind.Prev && channel != ColorChannel.Rgb) {
                Debug.LogWarningFormat("Warning: '{0}' function can't be used with {1} (in Stage {2:D} of Image '{3}')\n", colorGenEntries[o].Name, genName, stageIndex + 1, imageName);
                paramCount = -1;
            }
            // A Fixed RGB generator takes one hex colour token instead of numbers; Fixed on a
            // single channel or alpha takes one float, read into Params[0].
            if (state.Function == StageFuncKind.Fixed && channel == ColorChannel.Rgb) {
                token = GameUtils.ReadToken(value, ref pos, true, false);
                state.FixedColor = CMenu.ParseHexColor(token);
                return;
            }
            if (paramCount > 0) {
                state.Params = new float[paramCount];
                for (int q = 0; q < paramCount; ++q) {
                    token = GameUtils.ReadToken(value, ref pos, true, false);
                    if (token.Length == 0) {
                        // Returns with the remaining parameters at 0 because the array was
                        // allocated at full size.
                        Debug.LogWarningFormat("Warning: not enough parameters specified for {0} func (Need {3}) (in Stage {1:D} of Image '{2}')\n", genName, stageIndex + 1, imageName, paramCount);
                        return;
                    }
                    MathUtils.TryParseFloat(token, out state.Params[q]);
                }
            }
        }
        /// <summary>
        /// Applies the Rgb generator to all three channels first, then the Red, Green and Blue
        /// generators overwrite single channels, so "RgbGen Entity" with "RedGen Identity" gives
        /// the entity colour with red forced to 1. Alpha is left to ApplyAlphaGen.
        /// </summary>
        public void ApplyRgbGen(ref Color color) {
            if (ColorGens == null) {
                return;
            }
            ColorGen state = ColorGens[(int)ColorChannel.Rgb];
            if (state != null) {
                switch (state.Function) {
                case StageFuncKind.Identity: {
                        color.r = color.g = color.b = 1f;
                        break;
                    }
                case StageFuncKind.Entity: {
                        color.r = Image.entityColor.r;
                        color.g = Image.entityColor.g;
                        color.b = Image.entityColor.b;
                        break;
                    }
                case StageFuncKind.OneMinusEntity: {
                        color.r = 1f - Image.entityColor.r;
                        color.g = 1f - Image.entityColor.g;
                        color.b = 1f - Image.entityColor.b;
                        break;
                    }
                case StageFuncKind.Prev: {
                        color.r = Image.prevStageColor.r;
                        color.g = Image.prevStageColor.g;
                        color.b = Image.prevStageColor.b;
                        break;
                    }
                case StageFuncKind.Wave2: {
                        // Wave output is clamped to 0..1, so amplitudes beyond that saturate
                        // instead of overshooting the colour range.
                        color.r = color.g = color.b = Mathf.Clamp01(Image.EvaluateWave(state.WaveFunc, state.Params[2], state.Params[3], state.Params[0], state.Params[1]));
                        break;
                    }
                case StageFuncKind.Fixed: {
                        // Copies only the r, g, b components of the parsed hex colour; alpha keeps
                        // its value.
                        for (int l = 0; l < 3; ++l) {
                            color[l] = state.FixedColor[l];
                        }
                        break;
                    }
                default: {
                        break;
                    }
                }
            }
            // Runs even when there is no Rgb generator, so a stage may set just one channel.
            for (ColorChannel channel = ColorChannel.Red; channel <= ColorChannel.Blue; ++channel) {
                state = ColorGens[(int)channel];
                if (state != null) {
                    int n = (int)channel - 1;
                    switch (state.Function) {
                    case StageFuncKind.Identity: {
                            color[n] = 1f;
                            continue;
                        }
                    case StageFuncKind.Entity: {
                            color[n] = Image.entityColor[n];
                            continue;
                        }
                    case StageFuncKind.OneMinusEntity: {
                            color[n] = 1f - Image.entityColor[n];
                            continue;
                        }
                    case StageFuncKind.Prev: {
                            color[n] = Image.prevStageColor[n];
                            continue;
                        }
                    case StageFuncKind.Wave2: {
                            color[n] = Mathf.Clamp01(Image.EvaluateWave(state.WaveFunc, state.Params[2], state.Params[3], state.Params[0], state.Params[1]));
                            continue;
                        }
                    case StageFuncKind.Fixed: {
                            color[n] = state.Params[0];
                            continue;
                        }
                    default: {
                            continue;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same functions as ApplyRgbGen but on alpha only, with Fixed taking its value from
        /// Params[0].
        /// </summary>
        public void ApplyAlphaGen(ref Color color) {
            if (ColorGens == null) {
                return;
            }
            ColorGen state = ColorGens[(int)ColorChannel.Alpha];
            if (state == null) {
                return;
            }
            switch (state.Function) {
            case StageFuncKind.Identity: {
                    color.a = 1f;
                    return;
                }
            case StageFuncKind.Entity: {
                    color.a = Image.entityColor.a;
                    return;
                }
            case StageFuncKind.OneMinusEntity: {
                    color.a = 1f - Image.entityColor.a;
                    return;
                }
            case StageFuncKind.Prev: {
                    color.a = Image.prevStageColor.a;
                    return;
                }
            case StageFuncKind.Wave2: {
                    color.a = Mathf.Clamp01(Image.EvaluateWave(state.WaveFunc, state.Params[2], state.Params[3], state.Params[0], state.Params[1]));
                    return;
                }
            case StageFuncKind.Fixed: {
                    color.a = state.Params[0];
                    return;
                }
            default: {
                    return;
                }
            }
        }
        /// <summary>
        /// Parses ';'-separated texture modifiers such as "Scroll 0.1 0; Rotate 30". Unlike
        /// ParseDeformVertexes, every part gets a TcModOp slot, and bad ones become None, which
        /// GetTcModMatrix treats as identity.
        /// </summary>
        public void ParseTcMods(string imageName, string definition, int stageIndex) {
            if (definition == null) {
                return;
            }
            string[] parts = GameUtils.SplitOn(definition, ';');
            if (parts.Length == 0) {
                return;
            }
            TcMods = new TcModOp[parts.Length];
            for (int j = 0; j < parts.Length; ++j) {
                int k;
                int paramCount;
                int pos = 0;
                definition = parts[j];
                string token = GameUtils.ReadToken(definition, ref pos, true, false);
                if (token.Length == 0) {
                    Debug.LogWarningFormat("Warning: no function specified after TcMod (in '{0}' of Image '{1}')\n", definition, imageName);
                    // An empty part still fills its slot so that GetTcModMatrix can read every
                    // entry of TcMods.
                    TcMods[j] = new TcModOp { Function = TcModKind.None };
                } else {
                    paramCount = -1;
                    TcModOp op = TcMods[j] = new TcModOp();
                    for (k = 0; k < tcModEntries.Length; ++k) {
                        if (token.Equals(tcModEntries[k].Name, StringComparison.OrdinalIgnoreCase)) {
                            op.Function = tcModEntries[k].Func;
                            paramCount = tcModEntries[k].ParamCount;
                            if (!tcModEntries[k].Wave) {
                                break;
                            }
                            op.WaveFunc = Image.ParseWaveKind(definition, ref pos, "TcMod");
                            if (op.WaveFunc != WaveKind.Invalid) {
                                break;
                            }
                            op.Function = TcModKind.None;
                            paramCount = -1;
                            break;
                        }
                    }
                    // An unknown name falls back to None; a wave that failed to parse was already
                    // turned into None above.
                    if (k == tcModEntries.Length) {
                        Debug.LogWarningFormat("Warning: '{0}' is not a recognized TcMod function (in '{1}' of Image '{2}')\n", token, definition, imageName);
                        op.Function = TcModKind.None;
                    } else if (op.Function == TcModKind.None && parts.Length > 1) {
                        Debug.LogWarningFormat("Warning: '{0}' TcMod function must be used alone (in '{1}' of Image '{2}')\n", tcModEntries[k].Name, stageIndex + 1, imageName);
                        paramCount = -1;
                    }
                    if (paramCount > 0) {
                        op.Params = new float[paramCount];
                        for (k = 0; k < paramCount; ++k) {
                            token = GameUtils.ReadToken(definition, ref pos, true, false);
                            if (token.Length == 0) {
                                // Rotate's second parameter, the start angle, is optional: a
                                // missing one leaves 0 without a warning.
                                if (op.Function == TcModKind.Rotate && k == 1) {
                                    break;
                                }
                                Debug.LogWarningFormat("Warning: not enough parameters specified for TcMod function (in '{0}' of Image '{1}')\n", definition, imageName);
                                break;
                            }
                            MathUtils.TryParseFloat(token, out op.Params[k]);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Multiplies two 2D affine matrices stored as 2×4 rows (columns 0–1 linear, column 3
        /// translation, column 2 not read). The product goes through tcTemp, so result may be the
        /// same array as left or right.
        /// </summary>
        private void MultiplyTcMatrices(float[][] result, float[][] left, float[][] right) {
            int i;
            for (i = 0; i < 2; ++i) {
                tcTemp[i][0] = left[i][0] * right[0][0] + left[i][1] * right[1][0];
                tcTemp[i][1] = left[i][0] * right[0][1] + left[i][1] * right[1][1];
                tcTemp[i][2] = left[i][0] * right[0][2] + left[i][1] * right[1][2];
                // Translation of the product: left's linear part applied to right's translation,
                // plus left's own translation.
                tcTemp[i][3] = left[i][0] * right[0][3] + left[i][1] * right[1][3] + left[i][3];
            }
            for (i = 0; i < 2; ++i) {
                for (int j = 0; j < 4; ++j) {
                    result[i][j] = tcTemp[i][j];
                }
            }
        }
        /// <summary>
        /// Combines this stage's modifiers in order into one 2D affine transform and writes it into
        /// two rows of matrix: rows 0–1 for even stages, rows 2–3 for odd ones. The other rows are
        /// left untouched, which lets PrepareShaderState pack two stages into one _TextureMatrix.
        /// </summary>
        public void GetTcModMatrix(int stageIndex, ref Matrix4x4 matrix) {
            // Row offset 0 for even and 2 for odd stage indices, e.g. stage 1 writes rows 2 and 3.
            int row = (stageIndex & 1) << 1;
            if (TcMods == null) {
                // Without modifiers only the diagonal ones are written, which gives identity
                // provided the caller zeroed the rows, as PrepareShaderState does.
                matrix[row, 0] = matrix[(row + 1), 1] = 1f;
                return;
            }
            for (int j = 0; j < TcMods.Length; ++j) {
                TcModOp op = TcMods[j];
                // The work matrix is cleared per modifier, since each case below sets only the
                // entries it needs.
                for (int l = 0; l < 4; ++l) {
                    tcWork[0][l] = tcWork[1][l] = 0f;
                }
                float scale;
                float angle;
                switch (op.Function) {
                case TcModKind.Rotate: {
                        // Angle in degrees (speed × time + start) converted to radians; the
                        // negated angle turns the texture coordinates the other way, so the image
                        // itself appears to turn by the positive angle.
                        angle = (Image.shaderTime * op.Params[0] + op.Params[1]) * Mathf.Deg2Rad;
                        tcWork[0][0] = Mathf.Cos(-angle);
                        tcWork[0][1] = -Mathf.Sin(-angle);
                        tcWork[1][0] = Mathf.Sin(-angle);
                        tcWork[1][1] = Mathf.Cos(-angle);
                        break;
                    }
                case TcModKind.Scale: {
                        tcWork[0][0] = op.Params[0];
                        tcWork[1][1] = op.Params[1];
                        break;
                    }
                case TcModKind.Scroll: {
                        tcWork[0][0] = tcWork[1][1] = 1f;
                        // Translation grows with time: speed 0.1 shifts the coordinates by 0.1 per
                        // unit of shader time, which is why such stages get Repeat wrapping in the
                        // constructor.
                        tcWork[0][3] = Image.shaderTime * op.Params[0];
                        tcWork[1][3] = Image.shaderTime * op.Params[1];
                        break;
                    }
                case TcModKind.Transform: {
                        tcWork[0][0] = op.Params[0];
                        tcWork[0][1] = op.Params[1];
                        tcWork[1][0] = op.Params[2];
                        tcWork[1][1] = op.Params[3];
                        tcWork[0][3] = op.Params[4];
                        tcWork[1][3] = op.Params[5];
                        break;
                    }
                case TcModKind.Turb: {
                        // Params are base, amplitude, phase and frequency; the angle runs once
                        // around per cycle, giving a wobbling scale and offset of size amplitude
                        // around base.
                        angle = (op.Params[2] + Image.shaderTime * op.Params[3]) * MathUtils.TwoPi;
                        tcWork[0][0] = op.Params[1] * Mathf.Sin(angle) + op.Params[0];
                        tcWork[1][1] = op.Params[1] * Mathf.Cos(angle) + op.Params[0];
                        tcWork[0][3] = op.Params[1] * Mathf.Cos(angle);
                        tcWork[1][3] = op.Params[1] * Mathf.Sin(angle);
                        break;
                    }
                case TcModKind.Reserved: {
                        CAssert.Check(false, "");
                        break;
                    }
                case TcModKind.Stretch: {
                        // Uniform scale following a wave; Params are base, amplitude, phase and
                        // frequency.
                        scale = Image.EvaluateWave(op.WaveFunc, op.Params[2], op.Params[3], op.Params[0], op.Params[1]);
                        tcWork[0][0] = tcWork[1][1] = scale;
                        break;
                    }
                default: {
                        // None and unknown kinds contribute the identity.
                        tcWork[0][0] = tcWork[1][1] = 1f;
                        break;
                    }
                }
                // Each later modifier is multiplied on the left, so modifiers act in the order
                // written: the first one listed is applied to the coordinates first.
                if (j > 0) {
                    MultiplyTcMatrices(tcResult, tcWork, tcResult);
                } else {
                    // The first modifier's matrix becomes the running result by swapping the two
                    // static arrays instead of copying them.
                    float[][] swap = tcWork;
                    tcWork = tcResult;
                    tcResult = swap;
                }
            }
            for (int p = 0; p < 2; ++p) {
                int target = row + p;
                for (int r = 0; r < 4; ++r) {
                    matrix[target, r] = tcResult[p][r];
                }
            }
        }
        /// <summary>
        /// Generator name table; the wave entry takes its wave kind after the name and four numbers
        /// after that. The entry with a null name can never match a token.
        /// </summary>
        private static StageFuncEntry[] colorGenEntries = new StageFuncEntry[] {
            new StageFuncEntry{Func = StageFuncKind.Identity, Name = "Identity", ParamCount = 0, Wave = false},
            new StageFuncEntry{Func = StageFuncKind.Wave2, Name = "Wave", ParamCount = 4, Wave = true},
            new StageFuncEntry{Func = StageFuncKind.Entity, Name = "Entity", ParamCount = 0, Wave = false},
            new StageFuncEntry{Func = StageFuncKind.OneMinusEntity, Name = "OneMinusEntity", ParamCount = 0, Wave = false},
            new StageFuncEntry{Func = StageFuncKind.Prev, Name = "Prev", ParamCount = 0, Wave = false},
            new StageFuncEntry{Func = StageFuncKind.Fixed, Name = "Fixed", ParamCount = 1, Wave = false},
            new StageFuncEntry{Func = StageFuncKind.Prev, Name = null, ParamCount = 0, Wave = false},
        };
        /// <summary>
        /// Base INI key per ColorChannel, in enum order; the stage suffix is appended for later
        /// stages.
        /// </summary>
        private static readonly string[] colorGenKeys = new string[] { "RgbGen", "RedGen", "GreenGen", "BlueGen", "AlphaGen" };
        /// <summary>
        /// TcMod name table; ParamCount counts numbers after the name and any wave kind, so
        /// Transform needs six: the 2×2 matrix followed by the x and y translation.
        /// </summary>
        private static TcModEntry[] tcModEntries = new TcModEntry[] {
            new TcModEntry{Func = TcModKind.Rotate, Name = "Rotate", ParamCount = 2, Wave = false},
            new TcModEntry{Func = TcModKind.Scale, Name = "Scale", ParamCount = 2, Wave = false},
            new TcModEntry{Func = TcModKind.Scroll, Name = "Scroll", ParamCount = 2, Wave = false},
            new TcModEntry{Func = TcModKind.Stretch, Name = "Stretch", ParamCount = 4, Wave = true},
            new TcModEntry{Func = TcModKind.Transform, Name = "Transform", ParamCount = 6, Wave = false},
            new TcModEntry{Func = TcModKind.Turb, Name = "Turb", ParamCount = 4, Wave = false},
            new TcModEntry{Func = TcModKind.None, Name = "None", ParamCount = 0, Wave = false},
        };
        /// <summary>
        /// Static scratch matrices shared by all stages; GetTcModMatrix swaps tcWork and tcResult
        /// on the first modifier, so the two arrays trade roles from one call to the next.
        /// </summary>
        private static float[][] tcWork = new float[][] { new float[4], new float[4], };
        private static float[][] tcResult = new float[][] { new float[4], new float[4], };
        private static readonly float[][] tcTemp = new float[][] { new float[4], new float[4], };
        /// <summary>
        /// Texture-coordinate modifier kinds; GetTcModMatrix treats None as identity, and Reserved
        /// only reaches an assert.
        /// </summary>
        public enum TcModKind {
            Rotate,
            Scale,
            Scroll,
            Stretch,
            Transform,
            Turb,
            Reserved,
            None,
        }
        public class ColorGen {
            public StageFuncKind Function;
            public WaveKind WaveFunc;
            public float[] Params;
            public Color FixedColor;
        }
        public class TcModOp {
            public TcModKind Function;
            public WaveKind WaveFunc;
            public float[] Params;
        }
        private class StageFuncEntry {
            public StageFuncKind Func;
            public string Name;
            public int ParamCount;
            public bool Wave;
        }
        private class TcModEntry {
            public TcModKind Func;
            public string Name;
            public int ParamCount;
            public bool Wave;
        }
    }
}
