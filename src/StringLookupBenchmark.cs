/*
 * Times four ways of finding strings among 80 random 12-character keys: a linear scan of a sorted
 * array, a walk of a linked node list, Dictionary lookup, and binary search. Each run logs its
 * milliseconds and hit count. Small helpers for searching, swapping and digit parsing sit beside
 * the benchmark.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;


public class StringLookupBenchmark {
	private static int IndexOf(string text, char character,
			int start = 0) {
		// Scans forward from start; a start at or past the end returns -1 without reading
		// anything.
		for (int length = text.Length; start < length; start++) {
			if (text[start] == character) {
				return start;
			}
		}
		return -1;
	}

	private static void Swap(ref int first, ref int second) {
		int temp = second;
		second = first;
		first = temp;
	}

	/// <summary>
	/// Multiplies by ten with shifts (8v + 2v) before adding each digit, so "42" goes 0, 4, 40 + 2.
	/// A character below '0' wraps to a large uint, so the single &gt; 9 test rejects characters on
	/// both sides of the digit range. An empty string fails.
	/// </summary>
	private static bool TryParseUInt(string text, out uint value) {
		value = 0;
		if (text.Length == 0) {
			return false;
		}
		int position = 0;
		uint digit;
		int next;
		do {
			value = (value << 3) + (value << 1);
			digit = (uint) (text[position] - '0');
			if (digit > 9) {
				return false;
			}
			value += digit;
			next = position + 1;
			position = next;
		} while (next < text.Length);
		return true;
	}

	/// <summary>
	/// A single leading minus is accepted and applied at the end, so "-12" builds 12 and returns
	/// -12. "-" alone fails, and so does a leading plus.
	/// </summary>
	private static bool TryParseInt(string text, out int value) {
		value = 0;
		if (text.Length == 0) {
			return false;
		}
		int position = 0;
		bool negative = false;
		if (text[0] == '-') {
			if (text.Length == 1) {
				return false;
			}
			position = 1;
			negative = true;
		}
		uint digit;
		int next;
		do {
			value = (value << 3) + (value << 1);
			digit = (uint) (text[position] - '0');
			if (digit > 9) {
				return false;
			}
			value += (int) digit;
			next = position + 1;
			position = next;
		} while (next < text.Length);
		if (negative) {
			value = -value;
		}
		return true;
	}

	private class LookupNode : ListNode {
		internal string Key;

		internal LookupNode(string key) {
			Key = key;
		}
	}

	public static void RunBenchmark() {
		Stopwatch timer = new Stopwatch();
		int charIndex;
		Dictionary<string, string> dictionary =
				new Dictionary<string, string>(80);
		string[] keys = new string[80];
		NodeList list = new NodeList();
		// Each character is '0' plus GameUtils.NextRandomInt(0x4a). Dictionary.Add throws on a
		// repeated key, so a duplicate draw stops the benchmark.
		for (int keyIndex = 0; keyIndex < 80; ++keyIndex) {
			string key = string.Empty;
			charIndex = 0;
			while (charIndex < 12) {
				key += ((char)
						('0' + GameUtils.NextRandomInt(0x4a))).ToString();
				++charIndex;
			}
			keys[keyIndex] = key;
			dictionary.Add(key, key);
			var node = new LookupNode(key);
			list.Add(node);
		}

		// Sorting lets run 3 binary-search the array, while the node list keeps insertion order.
		// Targets come from this array, so every lookup hits and each run's total is 100000
		// (0x186a0).
		Array.Sort(keys, StringComparer.Ordinal);

		for (int run = 0; run < 4; ++run) {
			timer.Reset();
			timer.Start();
			int found = 0;
			switch (run) {
			  case 0: {
					for (int i = 0; i < 0x186a0; ++i) {
						string target = keys[i % 80];

						// Linear search.

						for (int k = 0; k < keys.Length; ++k) {
							if (keys[k] == target) {
								++found;
								break;
							}
						}
					}
					break;
				}
			  case 1: {
					for (int i = 0; i < 0x186a0; ++i) {
						string target = keys[i % 80];

						// Linear search.
						
						for (LookupNode node = list.Head as LookupNode; node != null;) {
							if (node.Key == target) {
								++found;
								break;
							}
							node = node.Next as LookupNode;
						}
						
					}
					
					break;
				}
			  case 2: {
					for (int i = 0; i < 0x186a0; ++i) {
						string target = keys[i % 80];
						if (dictionary.TryGetValue(target, out target)) {
							++found;
						} else {
							Debug.LogWarningFormat(
									"Couldn't find '{0}' in Dic\n", target);
						}
					}
					break;
				}
			  case 3: {
					for (int i = 0; i < 0x186a0; ++i) {
						string target = keys[i % 80];
						int low = 0, high = keys.Length - 1;

						// Binary search.

						while (low <= high) {
							// Binary search depends on ordinal comparison matching the
							// StringComparer.Ordinal sort; a different ordering could halve past
							// the key.
							int middle = (low + high) / 2;
							int comparison = string.CompareOrdinal(target, keys[middle]);
							if (comparison == 0) {
								++found;
								break;
							}
							if (comparison < 0) {
								high = middle - 1;
							} else {
								low = middle + 1;
							}
						}
					}
					break;
				}
			}
			// Elapsed is read while the stopwatch is still running, and Reset on the next pass
			// clears it.
			Debug.Log("Run " + run + ": " + timer.Elapsed.TotalMilliseconds +
					" ms (Total = " + found + ")");
			timer.Stop();
		}
	}
}
