/*
 * Rescales textures and fills mip chains on the CPU using TextureScaleJob. ScaleTexture writes one
 * scaled RGBA32 copy. GenerateMipMapsFromData schedules one job per mip level, each depending on
 * the level before it whose output it reads, and completes them all at the end. Each job gets one
 * parallel index per SIMD_LENGTH pixels.
 */
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

public static class TextureScaler 
{
    public const float DefaultTension = 1.75f;    // spline "smoothing" parameter
    /// <summary>
    /// The value InterpolateCubic reads; the tension arguments of the methods below go to each job
    /// instead.
    /// </summary>
    public static float Tension = 1.75f;
    /// <summary>
    /// Pixels per job index; counts are rounded up, so 300x300 = 90000 pixels gives 6 indices.
    /// </summary>
    const int SIMD_LENGTH = 16384;

    /// <summary>
    /// A quartic that passes through y1 at dy = 0 and y2 at dy = 1 for any Tension, since a + b + c
    /// works out to y2 - y1 - v. y0 and y3 shape the curve between those points, and Tension scales
    /// the dy^4 term.
    /// </summary>
    public static float InterpolateCubic(float y0, float y1, float y2, float y3, float dy)
    {
        float v = (y1 - y0 + y2 - y3) * Tension;
        float a = (y2 - y0) * 0.5f;
        float b = (y3 + 3 * (y1 - y2) - y0) * 0.5f - 2 * v;
        float c = (y2 + y0) * 0.5f - y1 - v - b;
        return (((v * dy + b) * dy + c) * dy + a) * dy + y1;
    }

    /// <summary>
    /// Interpolates each channel separately; with alpha false, the result's alpha stays 0 from new
    /// Color().
    /// </summary>
    public static Color InterpolateColor(Color c0, Color c1, Color c2, Color c3, float dy, bool alpha)
    {
        Color res = new Color();
        int len = alpha ? 4 : 3;
        for (int i = 0; i < len; i++)
        {
            res[i] = InterpolateCubic(c0[i], c1[i], c2[i], c3[i], dy);
        }
        return res;
    }

    // This scales a texture by the given factor
    public static Texture2D Scale(this Texture2D tex, float scale, bool MipMap = false, float tension = DefaultTension, int MipMapBias = 0, Color[] buf0 = null, Color[] buf1 = null)
    {
        // Only scale, MipMap and tension are passed on, and a new result texture is made on each
        // call.
        return ScaleTexture(tex, scale, MipMap, tension, null);
    }
    public static Texture2D GenerateMipMaps(this Texture2D tex, bool modifyData, float tension = DefaultTension, bool applyData = false)
    {
        return GenerateMipMapsFromData(tex, tex.GetRawTextureData<Color32>(), modifyData, tension, applyData);
    }

    public static Texture2D GenerateMipMapsFromData(this Texture2D tex, Unity.Collections.NativeArray<Color32> texData, bool modifyData, float tension = DefaultTension, bool applyData = false)
    {

        Unity.Collections.NativeArray<byte> texRaw = tex.GetRawTextureData<byte>();
        JobHandle dependency = new JobHandle();
        int pixelOffset = tex.width * tex.height;
        int pixelCount = GameUtils.GetTotalPixelCount(tex);
        // Bytes per pixel is the raw length divided by GameUtils.GetTotalPixelCount. A value of 3
        // selects byte slices of texRaw; more than 3 selects Color32 slices of texData.
        int channels = texRaw.Length / pixelCount; // the number of channel is number bytes per pixel

        if (channels < 3)
        {
            Debug.LogFormat("Info: only formats with 3 or 4 bytes per pixels are supported, so can't mipmap texture '{0}' with format {1}\n", tex.name, tex.format);
            return tex;
        }


        // Level 0 is the first source, and its slice starts at offset 0.
        var prevTexRaw = channels == 3 ? new NativeSlice<Color32>() :
            new NativeSlice<Color32>(texData, 0, tex.width * tex.height);

        var prevTexRawd = channels == 3 ? new NativeSlice<byte>(texRaw, 0, tex.width * tex.height * 3) :
            new NativeSlice<byte>();

        for (int i = 1; i < tex.mipmapCount; ++i)
        {
            // Pixel count of mip i, as Unity sizes it: a side never goes below 1, so 256x64 at
            // i = 7 is 2x1.
            int mipWidth = Mathf.Max(1, tex.width >> i), mipHeight = Mathf.Max(1, tex.height >> i);
            int mipPixelCount = mipWidth * mipHeight;

            var curTexRaw = channels == 3 ? new NativeSlice<Color32>() :
                new NativeSlice<Color32>(texData, pixelOffset, mipPixelCount);
            var curTexRawd = channels == 3 ? new NativeSlice<byte>(texRaw, pixelOffset * 3, mipPixelCount * 3) :
                new NativeSlice<byte>();
            // Levels lie back to back: for 256x64, level 1 (128x32) starts at 16384 and level 2
            // (64x16) at 20480.
            pixelOffset += mipPixelCount;

            var jobData = new TextureScaleJob()
            { Scale = 0.5f, Tension = tension, SourcePixels = prevTexRaw, SourceBytes = prevTexRawd, OutputPixels = curTexRaw, OutputBytes = curTexRawd, SourceMipLevel = i - 1, OutputWidth = mipWidth, OutputHeight = mipHeight };
            jobData.Source.Set(tex, i - 1);
            jobData.Source.Channels = channels;
            // Sized from the source level and rounded up to whole SIMD_LENGTH batches; the
            // 16384-pixel level 0 of a 256x64 texture gives 1.
            int jobCount = (jobData.Source.Width * jobData.Source.Height + (SIMD_LENGTH - 1)) / SIMD_LENGTH;
            // Each level waits on the one before it, because it reads that level's output.
            if (i == 1)
                dependency = jobData.Schedule(jobCount, 1);
            else
                dependency = jobData.Schedule(jobCount, 1, dependency);
            prevTexRaw = curTexRaw;
            prevTexRawd = curTexRawd;
        }
        // All chained jobs finish here, before any data is loaded or the texture is returned.
        dependency.Complete();

        if (applyData)
        {
            if (channels == 3)
                tex.LoadRawTextureData<byte>(texRaw);
            else
                tex.LoadRawTextureData(texData);
            // updateMipmaps false keeps the computed levels instead of letting Unity regenerate
            // them.
            tex.Apply(false, false);

        }
        return tex;
    }


    // This scales a texture using the Jobs Backend
    public static Texture2D ScaleTexture(this Texture2D tex, float scale, bool MipMap = false, float tension = DefaultTension, Texture2D res = null)
    {
        Unity.Collections.NativeArray<Color32> oldTextureData = tex.GetRawTextureData<Color32>();

        // The output size is rounded: 100 px at scale 0.333 gives 33.
        int width = Mathf.RoundToInt(tex.width * scale);
        int height = Mathf.RoundToInt(tex.height * scale);
        if (width < 1 || height < 1)
        {
            Debug.LogWarningFormat("Warning: Texture2D.Scale => size should be greater than 1 (got {0}x{1})\n", height, width);
            return null;
        }
        // A res that is passed in is written as it is; otherwise a new RGBA32 texture without mips
        // is made.
        if (res == null)
            res = new Texture2D(width, height, TextureFormat.RGBA32, false);
        Unity.Collections.NativeArray<Color32> buf = res.GetRawTextureData<Color32>();

        // Start the scaling job
        TextureScaleJob scaleJob = new TextureScaleJob()
        { Scale = scale, Tension = tension, SourcePixels = oldTextureData, SourceBytes = tex.GetRawTextureData<byte>(), OutputPixels = buf, OutputWidth = width, OutputHeight = height };

        scaleJob.Source.Set(tex, 0);

        int jobCount = (width * height + (SIMD_LENGTH - 1)) / SIMD_LENGTH;

        // Scheduled and completed at once, so the call blocks until scaling is done.
        JobHandle dependency = scaleJob.Schedule(jobCount, 1);
        dependency.Complete();
        res.LoadRawTextureData(buf);
        res.Apply(false, false);
        return res;
    }

}
