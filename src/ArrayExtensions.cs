/*
 * Static helpers for arrays. They copy and join one-dimensional arrays, allocate rectangular and
 * jagged arrays whose slots may hold fresh instances, fill or clear arrays of up to four
 * dimensions, and build arrays of game types with one new object per slot. The jagged Fill and
 * Clear overloads work row by row through the lower-dimension overloads, so every inner row must
 * already exist. Only Clone checks for a null array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ArrayExtensions
{
    /// <summary>
    /// Returns a shallow copy: a new array of the same length holding the same element values, so
    /// reference-type elements are shared with the source. A null array gives null back.
    /// </summary>
    public static T[] Clone<T>(this T[] array)
    {
        if (array == null)
        {
            return null;
        }
        T[] copy = new T[array.Length];
        array.CopyTo(copy, 0);
        return copy;
    }

    /// <summary>
    /// Neither array may be null. The elements of b follow those of a: for a of length 2 and b of
    /// length 3 the result has 5 slots, and b starts at index 2.
    /// </summary>
    public static T[] Concat<T>(T[] a, T[] b)
    {
        T[] array = new T[a.Length + b.Length];
        Array.Copy(a, 0, array, 0, a.Length);
        Array.Copy(b, 0, array, a.Length, b.Length);
        return array;
    }

    /// <summary>
    /// Every cell gets its own new T(), so no two cells share an instance. A zero dimension gives
    /// an empty array.
    /// </summary>
    public static T[,] NewArray2D<T>(int d1, int d2) where T : new()
    {
        T[,] array = new T[d1, d2];
        for (int i = 0; i < d1; i++)
        {
            for (int j = 0; j < d2; j++)
            {
                array[i, j] = new T();
            }
        }
        return array;
    }

    /// <summary>
    /// Fills all d1*d2*d3 cells with separate instances: 2, 3 and 4 make 24 objects.
    /// </summary>
    public static T[,,] NewArray3D<T>(int d1, int d2, int d3) where T : new()
    {
        T[,,] array = new T[d1, d2, d3];
        for (int i = 0; i < d1; i++)
        {
            for (int j = 0; j < d2; j++)
            {
                for (int k = 0; k < d3; k++)
                {
                    array[i, j, k] = new T();
                }
            }
        }
        return array;
    }

    public static T[] NewArray<T>(int d1, bool b = true) where T : new()
    {
        GameUtils.LoadTimer.ElapsedMilliseconds();
        // Each of the d1 slots gets its own new T(), not one shared instance.
        T[] array = new T[d1];
        for (int i = 0; i < d1; i++)
        {
            array[i] = new T();
        }
        return array;
    }

    /// <summary>
    /// Always allocates d1 rows of d2 slots. Only when b is false are the slots filled with new
    /// T(); with the default true they keep default values, which are null for reference types.
    /// </summary>
    public static T[][] NewJaggedArray2D<T>(int d1, int d2, bool b = true) where T : new()
    {
        T[][] array = new T[d1][];
        for (int i = 0; i < d1; i++)
        {
            array[i] = new T[d2];
            if (!b)
            {
                for (int j = 0; j < d2; j++)
                {
                    array[i][j] = new T();
                }
            }
        }
        return array;
    }

    /// <summary>
    /// Follows the same rule as the 2D version: the innermost d3-length arrays are always
    /// allocated, and they are filled with new T() only when b is false.
    /// </summary>
    public static T[][][] NewJaggedArray3D<T>(int d1, int d2, int d3, bool b = true) where T : new()
    {
        T[][][] array = new T[d1][][];
        for (int i = 0; i < d1; i++)
        {
            array[i] = new T[d2][];
            for (int j = 0; j < d2; j++)
            {
                array[i][j] = new T[d3];
                if (!b)
                {
                    for (int k = 0; k < d3; k++)
                    {
                        array[i][j][k] = new T();
                    }
                }
            }
        }
        return array;
    }

    /// <summary>
    /// Allocates d1*d2*d3 innermost arrays of length d4, whose elements get new T() only when b is
    /// false.
    /// </summary>
    public static T[][][][] NewJaggedArray4D<T>(int d1, int d2, int d3, int d4, bool b = true) where T : new()
    {
        T[][][][] array = new T[d1][][][];
        for (int i = 0; i < d1; i++)
        {
            array[i] = new T[d2][][];
            for (int j = 0; j < d2; j++)
            {
                array[i][j] = new T[d3][];
                for (int k = 0; k < d3; k++)
                {
                    array[i][j][k] = new T[d4];
                    if (!b)
                    {
                        for (int l = 0; l < d4; l++)
                        {
                            array[i][j][k][l] = new T();
                        }
                    }
                }
            }
        }
        return array;
    }

    public static T[][][][][] NewJaggedArray5D<T>(int d1, int d2, int d3, int d4, int d5, bool b = true) where T : new()
    {
        T[][][][][] array = new T[d1][][][][];
        for (int i = 0; i < d1; i++)
        {
            array[i] = new T[d2][][][];
            for (int j = 0; j < d2; j++)
            {
                array[i][j] = new T[d3][][];
                for (int k = 0; k < d3; k++)
                {
                    array[i][j][k] = new T[d4][];
                    for (int l = 0; l < d4; l++)
                    {
                        array[i][j][k][l] = new T[d5];
                        if (!b)
                        {
                            for (int m = 0; m < d5; m++)
                            {
                                array[i][j][k][l][m] = new T();
                            }
                        }
                    }
                }
            }
        }
        return array;
    }

    /// <summary>
    /// Writes val into the first nb slots, and a negative nb (the default) means the whole array.
    /// An nb larger than the length throws IndexOutOfRangeException: nb 5 on a 3-slot array writes
    /// three slots and then throws.
    /// </summary>
    public static void Fill<T>(this T[] array, T val, int nb = -1)
    {
        if (nb < 0)
        {
            nb = array.Length;
        }
        for (int i = 0; i < nb; i++)
        {
            array[i] = val;
        }
    }

    /// <summary>
    /// Every cell receives the same val, so for a reference type all cells point at one shared
    /// object.
    /// </summary>
    public static void Fill<T>(this T[,] array, T val)
    {
        int length = array.GetLength(0);
        int length2 = array.GetLength(1);
        for (int i = 0; i < length; i++)
        {
            for (int j = 0; j < length2; j++)
            {
                array[i, j] = val;
            }
        }
    }

    public static void Fill<T>(this T[,,] array, T val)
    {
        int length = array.GetLength(0);
        int length2 = array.GetLength(1);
        int length3 = array.GetLength(2);
        for (int i = 0; i < length; i++)
        {
            for (int j = 0; j < length2; j++)
            {
                for (int k = 0; k < length3; k++)
                {
                    array[i, j, k] = val;
                }
            }
        }
    }

    public static void Fill<T>(this T[,,,] array, T val)
    {
        int length = array.GetLength(0);
        int length2 = array.GetLength(1);
        int length3 = array.GetLength(2);
        int length4 = array.GetLength(3);
        for (int i = 0; i < length; i++)
        {
            for (int j = 0; j < length2; j++)
            {
                for (int k = 0; k < length3; k++)
                {
                    for (int l = 0; l < length4; l++)
                    {
                        array[i, j, k, l] = val;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each row goes through the one-dimensional overload with nb left at -1, so rows of different
    /// lengths are all filled completely. A null row throws.
    /// </summary>
    public static void Fill<T>(this T[][] array, T val)
    {
        int length = array.Length;
        for (int i = 0; i < length; i++)
        {
            array[i].Fill<T>(val);
        }
    }

    public static void Fill<T>(this T[][][] array, T val)
    {
        int length = array.Length;
        for (int i = 0; i < length; i++)
        {
            array[i].Fill<T>(val);
        }
    }

    /// <summary>
    /// Resets every slot to default(T): null, zero or false.
    /// </summary>
    public static void Clear<T>(this T[] array)
    {
        Array.Clear(array, 0, array.Length);
    }

    /// <summary>
    /// Clears row by row, and a null row makes Array.Clear throw.
    /// </summary>
    public static void Clear<T>(this T[][] array)
    {
        int length = array.Length;
        for (int i = 0; i < length; i++)
        {
            Array.Clear(array[i], 0, array[i].Length);
        }
    }

    public static void Clear<T>(this T[][][] array)
    {
        int length = array.Length;
        for (int i = 0; i < length; i++)
        {
            array[i].Clear<T>();
        }
    }

    /// <summary>
    /// Array.Length of a rectangular array is its total cell count, so one call clears everything:
    /// a 3x4 array has Length 12.
    /// </summary>
    public static void Clear<T>(this T[,] array)
    {
        Array.Clear(array, 0, array.Length);
    }

    public static void Clear<T>(this T[,,] array)
    {
        Array.Clear(array, 0, array.Length);
    }

    public static void Clear<T>(this T[,,,] array)
    {
        Array.Clear(array, 0, array.Length);
    }

    /// <summary>
    /// Copies src into this array starting at offset; it throws if the data does not fit.
    /// </summary>
    public static void CopyInto<T>(this T[] array, T[] src, int offset = 0)
    {
        src.CopyTo(array, offset);
    }

    /// <summary>
    /// The row count comes from the destination, so src needs at least as many rows. Each src row
    /// is copied at the same offset into the matching destination row.
    /// </summary>
    public static void CopyInto<T>(this T[][] array, T[][] src, int offset = 0)
    {
        int rows = array.Length;
        for (int i = 0; i < rows; i++)
        {
            src[i].CopyTo(array[i], offset);
        }
    }

    /// <summary>
    /// Each of the count slots gets a separate new LocalizedText, unlike new LocalizedText[count],
    /// whose slots are null.
    /// </summary>
    public static LocalizedText[] CreateLocalizedTexts(int count)
    {
        LocalizedText[] array = new LocalizedText[count];
        for (int i = 0; i < count; i++)
        {
            array[i] = new LocalizedText();
        }
        return array;
    }

    public static CMenu[] CreateMenus(int count)
    {
        CMenu[] array = new CMenu[count];
        for (int i = 0; i < count; i++)
        {
            array[i] = new CMenu();
        }
        return array;
    }

    public static LoadedTextStyle[] CreateTextStyles(int count)
    {
        LoadedTextStyle[] array = new LoadedTextStyle[count];
        for (int i = 0; i < count; i++)
        {
            array[i] = new LoadedTextStyle();
        }
        return array;
    }

    public static MenuEntry[] CreateMenuEntries(int count)
    {
        MenuEntry[] array = new MenuEntry[count];
        for (int i = 0; i < count; i++)
        {
            array[i] = new MenuEntry();
        }
        return array;
    }

    /// <summary>
    /// Like the other Create helpers, this gives each slot its own instance.
    /// </summary>
    public static GuiManager.ScreenConfig[] CreateScreenConfigs(int count)
    {
        GuiManager.ScreenConfig[] array = new GuiManager.ScreenConfig[count];
        for (int i = 0; i < count; i++)
        {
            array[i] = new GuiManager.ScreenConfig();
        }
        return array;
    }

    public static ObjectCache.CacheEntry[] CreateCacheEntries(int count)
    {
        ObjectCache.CacheEntry[] array = new ObjectCache.CacheEntry[count];
        for (int i = 0; i < count; i++)
        {
            array[i] = new ObjectCache.CacheEntry();
        }
        return array;
    }

    /// <summary>
    /// Allocates rows arrays of columns slots each; the strings themselves stay null.
    /// </summary>
    public static string[][] NewStringGrid(int rows, int columns)
    {
        string[][] array = new string[rows][];
        for (int i = 0; i < rows; i++)
        {
            array[i] = new string[columns];
        }
        return array;
    }
}
