/*
 * Resizes a texture on worker threads with bicubic filtering, and separately tracks whether the
 * game's main loops leave cleanly. A caller fills a TextureInfo from a texture to describe the
 * source, allocates an output of OutputWidth by OutputHeight, and schedules TextureScaleJob with
 * one index per ChunkSize output pixels. Each index samples a 4x4 source neighbourhood through
 * CubicInterpolate, first across rows and then down. Output goes to OutputPixels, or to packed RGB
 * bytes in OutputBytes when OutputPixels is empty. LoopMonitor is a static flag table in which
 * Enter marks a loop and ExitLoop clears it, while a flag still set at the next Enter or check
 * counts as a failed exit that is recorded and may set the exit mode.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;
/// <summary>
/// Each Execute index owns one contiguous run of ChunkSize output pixels in row-major order, so the
/// writes of different indices never overlap; an index whose run starts past the last row writes
/// nothing.
/// </summary>
[BurstCompile]
internal struct TextureScaleJob : IJobParallelFor
{
/// <summary>
/// SourceBytes is read when Source.Channels is 3, SourcePixels otherwise.
/// </summary>
[ReadOnly][NativeDisableContainerSafetyRestriction][NoAlias] public NativeSlice<Color32> SourcePixels;
[ReadOnly][NativeDisableContainerSafetyRestriction][NoAlias] public NativeSlice<byte> SourceBytes;
[ReadOnly][NoAlias] public TextureInfo Source;
[NativeDisableContainerSafetyRestriction][NoAlias] public NativeSlice<Color32> OutputPixels;
[NativeDisableContainerSafetyRestriction][NoAlias] public NativeSlice<byte> OutputBytes;
[ReadOnly] public int SourceMipLevel;
[ReadOnly] public float Scale;
[ReadOnly] public float Tension;
// The size of the output, which the caller has allocated: the scaled size, or the next mip level.
[ReadOnly] public int OutputWidth;
[ReadOnly] public int OutputHeight;
public const int ChunkSize=16*1024;
/// <summary>
/// With dstWidth 10000 and index 1, the chunk starts at pixel 16384, which is row 1, column 6384;
/// it writes 3616 pixels to finish row 1, all 10000 of row 2, then 2768 of row 3, reaching 32768
/// and returning.
/// </summary>
public void Execute(int index)
{
int pixelIndex=index*ChunkSize;
int srcWidth=Source.Width;
int srcHeight=Source.Height;
int dstWidth=OutputWidth;
int dstHeight=OutputHeight;
// An output of zero width or height has no pixels, and every chunk returns here.
if (dstWidth<1||dstHeight<1)
{
return;
}
int startY=pixelIndex/dstWidth;
int startX=pixelIndex%dstWidth;
int endIndex=pixelIndex+ChunkSize;
float stepX=(float)srcWidth/dstWidth;
bool isRgb=(Source.Channels==3);
for (int y=startY;y<dstHeight;y++)
{
// srcY maps the output row proportionally onto the source; y1 is its floor and y0..y3 are the four
// neighbouring rows clamped to the image, so the border row repeats at the edges.
float srcY=(float)(srcHeight*y)/dstHeight;
int y1=(int)srcY;
int y0=Unity.Mathematics.math.max(y1-1,0);
int y2=Unity.Mathematics.math.min(y1+1,srcHeight-1);
int y3=Unity.Mathematics.math.min(y1+2,srcHeight-1);
float fracY=srcY-y1;
// When Scale is below 1 the fraction is shifted by 1-Scale (Scale 0.5 adds 0.5), so t can exceed 1
// and the curve is evaluated beyond p2.
if (Scale<1.0f)
{
fracY+=1.0f-Scale;
}
// endX stops at the row end or where the chunk's remaining pixel budget runs out, whichever comes
// first; every row after the first starts at column 0.
int endX=Unity.Mathematics.math.min(dstWidth,endIndex-pixelIndex+startX);
int outIndex=y*dstWidth+startX;
// An empty OutputPixels selects three-byte RGB output, so the pixel index becomes a byte index.
if (OutputPixels.Length==0)
{
outIndex*=3;
}
for (int x=startX;x<endX;x++)
{
float srcX=x*stepX;
int x1=(int)srcX;
int x0=Unity.Mathematics.math.max(x1-1,0);
int x2=Unity.Mathematics.math.min(x1+1,srcWidth-1);
int x3=Unity.Mathematics.math.min(x1+2,srcWidth-1);
float fracX=srcX-x1;
if (Scale<1.0f)
{
fracX+=1.0f-Scale;
}
Color row0;
Color row1;
Color row2;
Color row3;
if (isRgb)
{
row0=CubicInterpolate
(
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x0,y0,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x1,y0,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x2,y0,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x3,y0,0),
fracX
);
row1=CubicInterpolate
(
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x0,y1,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x1,y1,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x2,y1,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x3,y1,0),
fracX
);
row2=CubicInterpolate
(
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x0,y2,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x1,y2,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x2,y2,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x3,y2,0),
fracX
);
row3=CubicInterpolate
(
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x0,y3,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x1,y3,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x2,y3,0),
GameUtils.GetColorFromByteSlice(Source,SourceBytes,x3,y3,0),
fracX
);
}
else
{
row0=CubicInterpolate
(
GameUtils.GetMipColorSlice(Source,SourcePixels,x0,y0,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x1,y0,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x2,y0,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x3,y0,0),
fracX
);
row1=CubicInterpolate
(
GameUtils.GetMipColorSlice(Source,SourcePixels,x0,y1,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x1,y1,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x2,y1,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x3,y1,0),
fracX
);
row2=CubicInterpolate
(
GameUtils.GetMipColorSlice(Source,SourcePixels,x0,y2,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x1,y2,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x2,y2,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x3,y2,0),
fracX
);
row3=CubicInterpolate
(
GameUtils.GetMipColorSlice(Source,SourcePixels,x0,y3,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x1,y3,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x2,y3,0),
GameUtils.GetMipColorSlice(Source,SourcePixels,x3,y3,0),
fracX
);
}
Color result;
// The four horizontal results are combined vertically with the same curve.
result=CubicInterpolate(row0,row1,row2,row3,fracY);
if (OutputPixels.Length==0)
{
// Scaling by 255.9 lets 1.0 truncate to 255 (255.9 clamps to 255) while 0.5 gives 127; the clamp
// keeps overshoot from the cubic within byte range.
result*=255.9f;
OutputBytes[outIndex++]=(byte)Unity.Mathematics.math.clamp(result.r,0.0f,255.0f);
OutputBytes[outIndex++]=(byte)Unity.Mathematics.math.clamp(result.g,0.0f,255.0f);
OutputBytes[outIndex++]=(byte)Unity.Mathematics.math.clamp(result.b,0.0f,255.0f);
}
else
{
OutputPixels[outIndex++]=result;
}
}
// pixelIndex advances by the pixels written in this row, so the next row's endX sees only what
// remains of the budget.
pixelIndex+=endX-startX;
if (pixelIndex>=endIndex)
{
return;
}
startX=0;
}
}
/// <summary>
/// Evaluates k4 t^4 + k3 t^3 + k2 t^2 + k1 t + p1. Working the coefficients through gives p1 at t=0
/// and p2 at t=1, with slopes (p2-p0)/2 and (p3-p1)/2 there, whatever Tension is. Tension only
/// scales the quartic term that bends the middle of the span, and at 0 the curve is the Catmull-Rom
/// cubic. Results can overshoot the range of the inputs.
/// </summary>
public Color CubicInterpolate(Color p0,Color p1,Color p2,Color p3,float t)
{
Color k4=(p1-p0+p2-p3)*Tension;
Color k1=(p2-p0)*0.5f;
Color k3=(p3+3.0f*(p1-p2)-p0)*0.5f-2.0f*k4;
Color k2=(p2+p0)*0.5f-p1-k4-k3;
return (((k4*t+k3)*t+k2)*t+k1)*t+p1;
}
}
public struct TextureInfo
{
public bool IsValid;
public int Width;
public int Height;
public int Channels;
public TextureFormat Format;
/// <summary>
/// A null texture leaves every field unchanged, so a previous description survives.
/// </summary>
public void Set(Texture2D texture,int mipLevel=0)
{
if (texture!=null)
{
IsValid=true;
// Each mip level halves the size, so 512 at mip 2 gives 128; a side never goes below 1.
Width=Mathf.Max(1,texture.width>>mipLevel);
Height=Mathf.Max(1,texture.height>>mipLevel);
// Channels is inferred from the format alone: 3 only for RGB24, 4 for every other format.
Channels=(texture.format==TextureFormat.RGB24)?3:4;
Format=texture.format;
}
}
/// <summary>
/// Replaces the format-based channel count with bytes per pixel measured from data, e.g. 196608
/// bytes over 65536 pixels gives 3; the check flags data whose length isn't an exact multiple of
/// the pixel count.
/// </summary>
public void Set(Texture2D texture,NativeArray<byte> data,int mipLevel=0)
{
if (texture!=null)
{
Set(texture,mipLevel);
int pixelCount=GameUtils.GetTotalPixelCount(texture);
Channels=(data.Length/pixelCount);
CAssert.Check((Channels*pixelCount)==data.Length,"Stupid Unity didn't give the correct amount of bytes ?!?");
Format=texture.format;
}
}
/// <summary>
/// Only the flag is cleared; Width, Height, Channels and Format keep their last values.
/// </summary>
public void Invalidate()
{
IsValid=false;
}
}
public static class LoopMonitor
{
public static LoopId LastLoop;
public static LoopExitMode ExitMode;
static readonly string[] LoopNames=new string[]
{
"LoopGame",
"LoopGuiRender",
"LoopGuiProcess",
"LoopInit",
"LoopTour",
"LoopNetwork"
};
/// <summary>
/// These arrays are indexed by LoopId, so its values must stay below Count, in the same order as
/// LoopNames.
/// </summary>
static readonly bool[] InLoop=new bool[(int)LoopId.Count];
static readonly int[] LoopCounts=new int[(int)LoopId.Count];
static readonly double[] LoopTimes=new double[(int)LoopId.Count];
public static double LastTime=-99999.0;
public static bool IsFirstFailure=true;
/// <summary>
/// A flag still set here means the previous pass never reached ExitLoop; CheckLoopExit records that
/// as a failed exit before the flag is set again.
/// </summary>
public static void Enter(LoopId loop)
{
if (!CheckLoopExit(loop))
{
Debug.LogError("CLoop.Enter() called while still in loop ! Forgot to call CLoop.Exit() ?");
}
InLoop[(int)loop]=true;
}
/// <summary>
/// The assert reports an exit that had no matching Enter.
/// </summary>
public static void ExitLoop(LoopId loop)
{
CAssert.Check(InLoop[(int)loop],"");
InLoop[(int)loop]=false;
}
/// <summary>
/// Returns true when the loop isn't marked as running. Otherwise the loop is treated as having
/// exited abnormally: its time and a running count are stored under "Intern" in the config when one
/// exists, the flag is cleared and false is returned.
/// </summary>
public static bool CheckLoopExit(LoopId loop,Exception exception=null)
{
int loopIndex=(int)loop;
if (InLoop[loopIndex])
{
LastTime=(LoopTimes[loopIndex]=GameUtils.GameTime);
LoopCounts[loopIndex]++;
if (GameUtils.IniConfig!=null)
{
GameUtils.IniConfig.SetValue("Intern",LoopNames[loopIndex],LoopCounts[loopIndex]);
GameUtils.IniConfig.SetValue("Intern",LoopNames[loopIndex]+"Time",LoopTimes[loopIndex]);
}
InLoop[(int)loop]=false;
// An OutOfMemoryException or a subclass sets the mode directly, without the screenshot that
// SetExitMode takes; any other failure sets LastLoop and the Game mode only on the first failure.
if (exception!=null&&typeof(OutOfMemoryException).IsAssignableFrom(exception.GetType()))
{
ExitMode=LoopExitMode.OutOfMemory;
}
else if (IsFirstFailure)
{
IsFirstFailure=false;
LastLoop=loop;
SetExitMode(LoopExitMode.Game);
}
return false;
}
return true;
}
/// <summary>
/// Any mode other than None also captures a crash screenshot.
/// </summary>
public static void SetExitMode(LoopExitMode mode=LoopExitMode.Game)
{
ExitMode=mode;
if (mode!=LoopExitMode.None)
{
GameSystem.m_pCurrent.CaptureCrashScreenshot();
}
}
public static void Log(string Msg,Exception Exp,string Stack)
{
// Inserts Stack after the first line of the exception text and shortens one absolute source folder
// prefix to a project-relative path.
Debug.LogError(Msg+" : "+GameUtils.ReplaceFirst(Exp.ToString(),"\n",Stack+"\n").Replace("D:\\Unity - All Versions\\Projects\\Tennis Elbow 4\\Assets\\Plugins\\LibBase\\","Assets/Plugins/LibBase/"));
}
public enum LoopExitMode
{
None=0,
Game=1,
Standby=2,
OutOfMemory=3
}
}
