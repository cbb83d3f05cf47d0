/*
 * Returns the managed heap size in mebibytes, measured after forcing a garbage collection.
 */
using System;

class MemoryUtility {
	public static float GetManagedMemoryMegabytes() {
		return GC.GetTotalMemory(true) / 1.048576e+06f;
	}
}
