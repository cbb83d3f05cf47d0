/*
 * Uses reflection in two ways, both resting on one name-based test of which types count as
 * copyable. GenerateCopyCode writes C# source for a static class of extension methods, one for
 * each copyable type reached from the root. Each method copies every instance field from Src into
 * an existing Dst, calling nested copy methods for copyable members and copying arrays element by
 * element. CollectFields walks an object graph in the same field order. Without a list it records
 * leaf values; given an earlier list it compares against it by position and logs each difference.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class StateCopyGenerator {
	/// <summary>
	/// Built by the first GetTypeName call. IsCopyableType always calls GetTypeName, so code that
	/// tests IsCopyableType before typeAliases.ContainsKey finds the dictionary filled.
	/// </summary>
	private static Dictionary<System.Type, string> typeAliases;

	/// <summary>
	/// Strips every array level, so int[][] gives int.
	/// </summary>
	private static System.Type GetInnermostElementType(System.Type type) {
		if (type.IsArray) {
			return GetInnermostElementType(type.GetElementType());
		}
		return type;
	}

	/// <summary>
	/// A type qualifies when it is a class or forceCheck is set, its name starts with S or C, its
	/// second character passes GameUtils.IsUpperAscii, and neither its simple name nor its nested
	/// name is in the exclusion list below. forceCheck lets struct element types past the array
	/// filter; later checks without it treat those structs as plain values, so they are copied with
	/// Array.Copy.
	/// </summary>
	private static bool IsCopyableType(System.Type type, bool forceCheck = false) {
		string typeName = type.Name;
		string fullName = GetTypeName(type);
		if (type.IsClass || forceCheck) {
			if (GameUtils.CharAt(typeName, 0) == 'S' || GameUtils.CharAt(typeName, 0) == 'C') {
				if (GameUtils.IsUpperAscii(GameUtils.CharAt(typeName, 1)) && typeName != "CPlayerDesc"
						&& typeName != "CBlendShape"
						&& typeName != "CStadiumDesc"
						&& typeName != "CSection"
						&& typeName != "CEntry"
						&& typeName != "IniFile"
						&& typeName != "CSkinMeshLayer"
						&& typeName != "CStadium"
						&& typeName != "CAnim3D"
						&& typeName != "CCrowdAnimator"
						&& typeName != "CAnimator"
						&& typeName != "CObject3D"
						&& typeName != "CBlendNormalJobManager"
						&& typeName != "CCustomizeOutfitJobManager"
						&& typeName != "CMirrorAnimation"
						&& typeName != "CInterpolableObject3D"
						&& typeName != "CInterpolation"
						&& typeName != "SOutfitCfg"
						&& typeName != "CPlayerBnk"
						&& typeName != "CIniEntry"
						&& typeName != "CMenu"
						&& typeName != "CTooInterface"
						&& typeName != "CMenuObject3d"
						&& fullName != "CCourt.SObject"
						&& fullName != "CSkinEntity.CBone"
						&& fullName != "CCourt.CSkin"
						&& fullName != "CCourt") {
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Nested types come out as Outer.Inner by recursing on DeclaringType. Built-in types use their
	/// C# keyword, so Int32 gives int.
	/// </summary>
	private static string GetTypeName(System.Type type) {
		if (type.DeclaringType == null) {
			if (typeAliases == null) {
				var aliases = new Dictionary<System.Type, string>();
				aliases.Add(typeof(bool), "bool");
				aliases.Add(typeof(byte), "byte");
				aliases.Add(typeof(char), "char");
				aliases.Add(typeof(decimal), "decimal");
				aliases.Add(typeof(double), "double");
				aliases.Add(typeof(float), "float");
				aliases.Add(typeof(int), "int");
				aliases.Add(typeof(long), "long");
				aliases.Add(typeof(object), "object");
				aliases.Add(typeof(sbyte), "sbyte");
				aliases.Add(typeof(short), "short");
				aliases.Add(typeof(string), "string");
				aliases.Add(typeof(uint), "uint");
				aliases.Add(typeof(ulong), "ulong");
				aliases.Add(typeof(void), "void");
				typeAliases = aliases;
			}
			string alias;
			if (typeAliases.TryGetValue(type, out alias)) {
				return alias;
			}
			return type.Name;
		} else {
			return GetTypeName(type.DeclaringType) + "." + type.Name;
		}
	}

	/// <summary>
	/// For type T and the default name, each pass emits "static internal void Copy(this T Dst, T
	/// Src)" with one line or loop per field, then the methods for the member types it queued.
	/// </summary>
	public static string GenerateCopyCode(System.Type type,
			string methodName = "Copy", CStringBuilder builder = null,
			HashSet<System.Type> visited = null) {
		// Only the outermost call creates the builder, so only that call writes the class header
		// and the closing brace; recursive calls append to the shared builder.
		bool isTopHandle = false;
		if (builder == null) {
			builder = new CStringBuilder();
			builder += string.Format("static internal class CPredictionCopy\n{{\n",
					methodName, type.Name);
			isTopHandle = true;
		}

		// visited holds every type that already has a method or is queued for one, so each type is
		// emitted once even when fields refer back to it.
		if (visited == null) {
			visited = new HashSet<System.Type>();
			visited.Add(type);
		}

		HashSet<System.Type> subClasses =
				new HashSet<System.Type>();
		BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic
				| BindingFlags.Instance;

		FieldInfo[] fields = type.GetFields(flags);
		builder += string.Format(
				"\tstatic internal void {0}" +
				"(this {1} Dst, {1} Src)\n\t{{\n",
				methodName, GetTypeName(type));

		for (int i = 0; i < fields.Length; ++i) {
			FieldInfo field = fields[i];
			System.Type fieldType = field.FieldType;
			// A blank line sets each array field apart in the output.
			if (fieldType.IsArray) {
				builder += string.Format("\n");
			}
			// Plain fields are assigned; arrays and copyable members get element-wise or nested
			// copies instead, so that Dst keeps its own arrays and sub-objects.
			string assignment = string.Format(
					"\t\tDst.{0} = Src.{0};\n", field.Name);

			string fieldTypeName = fieldType.Name;
			bool normalMem = true;
			// Arrays whose innermost element is neither copyable nor a built-in type are assigned
			// by reference, and so are arrays nested three or more levels deep. All other arrays
			// are copied into Dst's existing arrays, with Dst's lengths passed to Array.Copy, so
			// Dst must already hold arrays no longer than Src's.
			if (fieldType.IsArray) {
				System.Type elementType = GetInnermostElementType(fieldType);

				if (!IsCopyableType(elementType, true) &&
						!typeAliases.ContainsKey(elementType)) {
					builder += assignment;
					continue;
				}
				normalMem = false;

				System.Type fieldItem =
						fieldType.GetElementType();

				// For two-level jagged arrays, rows of plain values are copied row by row with
				// Array.Copy. Rows of copyable items call the copy method on each item through the
				// MyArray and SrcArray locals.
				if (fieldItem.IsArray) {
					System.Type item =
							fieldItem.GetElementType();

					if (item.IsArray) {
						builder += assignment;
						continue;
					}

					if (fieldItem.Name != "String" && !IsCopyableType(item)) {
						builder += string.Format(
								"\t\tfor (int j = 0; j < Dst.{0}.Length; " +
								"++j)\n\t\t{{\n" +
								"\t\t\tArray.Copy(" +
								"Src.{0}[j], Dst.{0}[j], Dst.{0}[j].Length);" +
								"\n\t\t}}\n", field.Name,
								GetTypeName(item));
					}

					if (IsCopyableType(item)) {
						builder += string.Format(
								"\t\tfor (int j = 0; j < Dst.{0}.Length; ++j)\n" +
								"\t\t{{\n\t\t\t{1}[] MyArray = Dst.{0}[j],\n" +
								"\t\t\t\t\tSrcArray = Src.{0}[j];" +
								"\n\t\t\tint Length = SrcArray.Length;\n\n" +
								"\t\t\tfor (int i = 0; i < Length; ++i)\n\t\t\t{{" +
								"\n\t\t\t\tMyArray[i].{2}(SrcArray[i])" +
								";\n\t\t\t}}\n\t\t}}\n",
								field.Name, GetTypeName(item), methodName);
					}
					// fieldType becomes the element type so the check below queues it for its own
					// method; normalMem stays false, so no whole-field line is added.
					fieldType = item;
				} else {
					if (fieldTypeName != "String" && !IsCopyableType(fieldItem)) {
						builder += string.Format(
								"\t\tArray.Copy(Src.{0}, " +
								"Dst.{0}, Dst.{0}.Length);\n",
								field.Name);
					}

					fieldType = fieldItem;

					if (IsCopyableType(fieldType)) {
						builder += string.Format(
								"\t\tfor (int i = 0; i < Dst.{0}.Length;" +
								" ++i)\n\t\t{{\n\t\t\tDst.{0}[i].{1}" +
								"(Src.{0}[i]);\n\t\t}}\n"
								, field.Name, methodName);
					}
				}
			}

			// A copyable field that is not an array gets Dst.f.Copy(Src.f); any other field falls
			// back to plain assignment.
			if (IsCopyableType(fieldType)) {
				if (normalMem) {
					builder += string.Format(
							"\t\tDst.{0}.{1}(Src.{0});\n", field.Name, methodName);
				}

				if (!visited.Contains(fieldType)) {
					visited.Add(fieldType);
					subClasses.Add(fieldType);
				}
			} else if (normalMem) {
				builder += assignment;
			}
		}
		builder += string.Format("\t}}\n");

		// Member types are generated only after the current method is closed, so methods never
		// interleave in the output.
		foreach (var iterType in subClasses) {
			builder += string.Format("\n");
			GenerateCopyCode(iterType, methodName, builder, visited);
		}

		// Inner calls return partial text that the caller discards; only the outermost call
		// returns the complete class.
		if (isTopHandle) {
			builder += string.Format("}}");
		}
		return builder.ToString();
	}

	/// <summary>
	/// Call this once without a list to get a snapshot, then again with that snapshot to log every
	/// leaf value that changed.
	/// </summary>
	public static List<object> CollectFields(
			object obj,
			List<object> list = null) {

		int index = 0;
		return CollectFieldValues(obj, list, ref index);
	}

	/// <summary>
	/// A null list switches to save mode with a new list; a non-null list means compare mode, with
	/// index moving through it in step. A null object or null array adds no entries, so a snapshot
	/// and a later comparison stay aligned only while the same members are null both times. path
	/// builds the chain of type names, for example .CRoot.CItem[2] for item 2 of a CItem array
	/// walked inside a CRoot.
	/// </summary>
	public static List<object> CollectFieldValues(object obj, List<object> list,
			ref int index, bool isSave = false, string path = null,
			int itemIndex = -1) {
		if (obj == null) {
			return list;
		}

		BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic
				| BindingFlags.Instance;
		System.Type type = obj.GetType();
		FieldInfo[] fields = type.GetFields(flags);

		if (list == null) {
			isSave = true;
			list = new List<object>();
		}

		path = path + "." + type.Name;
		if (itemIndex >= 0) {
			path += string.Format("[{0}]", itemIndex);
		}

		foreach (var field in fields) {
			System.Type fieldType = field.FieldType;
			string fieldTypeName = fieldType.Name;
			object fieldValue = field.GetValue(obj);

			if (fieldType.IsArray) {
				System.Array objArray = fieldValue as System.Array;

				// This is the same filter GenerateCopyCode uses; arrays that fail it, and arrays
				// nested three levels deep, contribute nothing.
				if (IsCopyableType(GetInnermostElementType(fieldType), true)
						|| typeAliases.ContainsKey(GetInnermostElementType(fieldType))) {
					System.Type fieldItem =
							fieldType.GetElementType();

					if (fieldItem.IsArray) {
						System.Type item = fieldItem.GetElementType();

						if (item.IsArray) {
							continue;
						}

						bool isArrayLast = IsCopyableType(item);
						if (fieldItem.Name != "String") {
							for (int j = 0; objArray != null && j < objArray.Length; ++j) {
								System.Array myArray =
										objArray.GetValue(j) as System.Array;

								for (int i = 0; myArray != null && i < myArray.Length; ++i) {
									if (isArrayLast) {
										CollectFieldValues(myArray.GetValue(i), list,
												ref index, isSave, path, j);
									} else {
										CompareOrCollectValue(myArray.GetValue(i), list, ref index,
												isSave, path, field, j);
									}
								}
							}
						}
					} else {
						if (fieldTypeName != "String") {
							bool isArrayLast =
									IsCopyableType(fieldType);
							for (int i = 0; objArray != null && i < objArray.Length; ++i) {
								if (isArrayLast) {
									CollectFieldValues(objArray.GetValue(i), list,
											ref index, isSave, path, i);
								} else {
									CompareOrCollectValue(objArray.GetValue(i), list, ref index,
											isSave, path, field, i);
								}
							}
						}
					}
				}
				continue;
			}

			// Copyable members are walked field by field instead of being recorded as one value.
			if (IsCopyableType(fieldType)) {
				CollectFieldValues(fieldValue, list, ref index, isSave, path);
				continue;
			}

			CompareOrCollectValue(fieldValue, list, ref index, isSave, path, field);
		}
		return list;
	}

	/// <summary>
	/// Values are compared by ToString, so distinct objects with the same text count as equal, and
	/// a null on only one side is reported, for example ".CRoot-&gt;speed : '3' isn't '4'". index
	/// advances in both modes, so a comparison walk that yields more values than were saved throws
	/// at values[index].
	/// </summary>
	public static void CompareOrCollectValue(object value, List<object> values, ref int index,
			bool isSave, string path, FieldInfo field,
			int itemIndex = -1) {
		if (isSave) {
			values.Add(value);
		} else {
			object savedValue = values[index];
			if ((value != null && savedValue != null && value.ToString() !=
					savedValue.ToString()) || value == null ^ savedValue == null) {
				Debug.LogWarningFormat(
						"{0}->{1}{2} : '{3}' isn't '{4}'\n",
						path, field.Name,
						itemIndex >= 0 ? string.Format("[{0}]",
								itemIndex) : string.Empty,
						value, values[index]);
			}
		}
		++index;
	}
}
