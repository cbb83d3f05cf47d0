// Stand-in for part of the Unity engine: the player loop, which in Unity is the engine's own native code. It exists
// only in this stand-in (Unity has no such class): the host program and the tests call it to run frames.
// It keeps the live objects, sends the messages Unity sends by name (Awake, OnEnable, Start, Update, LateUpdate,
// OnPreRender, OnGUI, OnDisable, OnDestroy, OnApplicationQuit ...), runs coroutines and advances Time.
// Also here: the yield instructions (Coroutine, WaitForSeconds, WaitForEndOfFrame,
// AsyncOperation) that coroutines hand back to the loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
	//---------------------------------------------------------------------------
	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_Seconds;

		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	// A background operation; a coroutine that yields it resumes once isDone.
	public class AsyncOperation : YieldInstruction
	{
		public virtual bool isDone { get { return true; } }
	}

	//---------------------------------------------------------------------------
	public sealed class Coroutine : YieldInstruction
	{
		internal enum Wait { NextFrame, Seconds, EndOfFrame, Routine, Condition }

		internal IEnumerator m_Routine;
		internal MonoBehaviour m_Owner;
		internal bool m_Done;
		internal Wait m_Wait;
		internal int m_YieldFrame;
		internal float m_ResumeTime;
		internal Coroutine m_WaitRoutine;
		internal Func<bool> m_KeepWaiting;

		internal Coroutine() { }
	}

	//---------------------------------------------------------------------------
	public static class EngineLoop
	{
		static readonly List<GameObject> s_GameObjects = new List<GameObject>();
		static readonly List<Component> s_Components = new List<Component>();
		static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
		static readonly List<Object> s_DestroyQueue = new List<Object>();
		static readonly Dictionary<string, MethodInfo> s_Methods = new Dictionary<string, MethodInfo>();
		static readonly HashSet<Component> s_Awoken = new HashSet<Component>();
		static readonly HashSet<Component> s_Enabled = new HashSet<Component>();
		static readonly HashSet<Component> s_Started = new HashSet<Component>();
		static Stopwatch s_Clock = Stopwatch.StartNew();
		static double s_LastFrameClock;
		static bool s_Cloning;

		// True between the start and the end of RunFrame.
		internal static bool InFrame { get; private set; }

		// Set by Application.Quit: the host ends its loop and calls Shutdown.
		public static bool QuitRequested { get; set; }

		// When > 0, each frame advances the clocks by exactly this many seconds (deterministic tests);
		// otherwise by the real time elapsed since the previous frame (at most 1/3 s, as Unity caps it).
		public static float FixedFrameTime { get; set; }

		//---------------------------------------------------------------------------
		// One frame as Unity runs it.
		public static void RunFrame()
		{
			InFrame = true;
			try
			{
				AdvanceTime();

				foreach (MonoBehaviour b in LiveBehaviours())
					if (!s_Started.Contains(b) && b.isActiveAndEnabled)
					{
						s_Started.Add(b);
						object result = Send(b, "Start");
						if (result is IEnumerator)
							b.StartCoroutine((IEnumerator)result);
					}
				FlushDestroyQueue();

				SendToEnabled("Update");
				RunCoroutines(false);
				FlushDestroyQueue();

				AudioSource.AdvanceAll(s_Components, Time.unscaledDeltaTime);
				SendToEnabled("LateUpdate");

				// Cameras render: scripts on a camera's GameObject hear OnPreRender.
				foreach (Component c in s_Components.ToArray())
					if (c is Camera && !c.m_Destroyed && ((Camera)c).isActiveAndEnabled)
						foreach (Component s in c.gameObject.m_Components.ToArray())
							if (s is MonoBehaviour && ((MonoBehaviour)s).isActiveAndEnabled)
								Send(s, "OnPreRender");
				FlushDestroyQueue();

				GUI.BeginFrame();
				foreach (Event e in Event.TakeQueued())
					SendGuiEvent(e);
				SendGuiEvent(new Event { type = EventType.Repaint, mousePosition = Event.GuiMousePosition() });
				Event.current = null;
				FlushDestroyQueue();

				RunCoroutines(true);
				FlushDestroyQueue();
			}
			finally
			{
				Input.EndFrame();
				InFrame = false;
			}
		}

		static void SendGuiEvent(Event e)
		{
			foreach (MonoBehaviour b in LiveBehaviours())
				if (b.isActiveAndEnabled && s_Started.Contains(b))
				{
					Event.current = e;
					GUI.BeginEvent();
					Send(b, "OnGUI");
				}
		}

		// OnApplicationQuit to every live behaviour, then every object is destroyed (OnDisable, OnDestroy).
		public static void Shutdown()
		{
			Broadcast("OnApplicationQuit");
			foreach (GameObject go in s_GameObjects.ToArray())
				if (!go.m_Destroyed && go.transform.parent == null)
					go.DestroyNow();
			s_Coroutines.Clear();
		}

		// Sends a message by name (with these arguments) to every behaviour on an active GameObject.
		public static void Broadcast(string method, params object[] args)
		{
			foreach (MonoBehaviour b in LiveBehaviours())
				if (!b.m_Destroyed && b.gameObject.activeInHierarchy)
					Send(b, method, args);
		}

		// Forgets every object and all engine state, without sending messages: tests start fresh.
		public static void Reset()
		{
			s_GameObjects.Clear();
			s_Components.Clear();
			s_Coroutines.Clear();
			s_DestroyQueue.Clear();
			s_Awoken.Clear();
			s_Enabled.Clear();
			s_Started.Clear();
			s_Clock = Stopwatch.StartNew();
			s_LastFrameClock = 0;
			InFrame = false;
			QuitRequested = false;
			FixedFrameTime = 0f;
			Time.ResetState();
			Input.ResetState();
			Event.ResetState();
			GUI.ResetState();
			Screen.ResetState();
			Cursor.ResetState();
			Application.ResetState();
			QualitySettings.ResetState();
			Resources.ResetState();
			AudioListener.volume = 1f;
			AudioSettings.ResetState();
			SceneManagement.SceneManager.ResetState();
		}

		//---------------------------------------------------------------------------
		static void AdvanceTime()
		{
			float dt;
			double now = s_Clock.Elapsed.TotalSeconds;
			if (FixedFrameTime > 0f)
				dt = FixedFrameTime;
			else if (Time.frameCount == 0)
				dt = 0.02f;
			else
				dt = (float)Math.Min(now - s_LastFrameClock, 1.0 / 3.0);
			s_LastFrameClock = now;
			Time.Advance(dt, FixedFrameTime > 0f);
		}

		internal static double RealClock { get { return s_Clock.Elapsed.TotalSeconds; } }

		static List<MonoBehaviour> LiveBehaviours()
		{
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			foreach (Component c in s_Components)
				if (c is MonoBehaviour && !c.m_Destroyed)
					list.Add((MonoBehaviour)c);
			return list;
		}

		static void SendToEnabled(string method)
		{
			foreach (MonoBehaviour b in LiveBehaviours())
				if (!b.m_Destroyed && s_Started.Contains(b) && b.isActiveAndEnabled)
					Send(b, method);
		}

		internal static IEnumerable<GameObject> LiveGameObjects()
		{
			foreach (GameObject go in s_GameObjects.ToArray())
				if (!go.m_Destroyed)
					yield return go;
		}

		// Calls a message method by name (public or not, declared on the type or a base type) with matching arity.
		static object Send(Component target, string method, params object[] args)
		{
			MethodInfo m = FindMethod(target.GetType(), method, args.Length);
			if (m == null)
				return null;
			try
			{
				return m.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Exception inner = e.InnerException ?? e;
				Debug.LogError(inner.GetType().FullName + ": " + inner.Message + "\n" + inner.StackTrace);
				return null;
			}
		}

		static MethodInfo FindMethod(Type type, string method, int argCount)
		{
			string key = type.AssemblyQualifiedName + "|" + method + "|" + argCount;
			MethodInfo found;
			if (s_Methods.TryGetValue(key, out found))
				return found;
			for (Type t = type; t != null && found == null; t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == method && m.GetParameters().Length == argCount && !m.IsGenericMethodDefinition)
					{
						found = m;
						break;
					}
			s_Methods[key] = found;
			return found;
		}

		//---------------------------------------------------------------------------
		// Object registry and lifecycle.
		internal static void Register(GameObject go) { s_GameObjects.Add(go); }
		internal static void Unregister(GameObject go) { s_GameObjects.Remove(go); }

		internal static void ComponentAdded(Component c)
		{
			s_Components.Add(c);
			if (!s_Cloning)
				UpdateLifecycle(c);
		}

		// Awake once the GameObject is active; OnEnable / OnDisable as "enabled and active" changes.
		static void UpdateLifecycle(Component c)
		{
			MonoBehaviour b = c as MonoBehaviour;
			if (b == null || b.m_Destroyed)
				return;
			bool active = b.gameObject.activeInHierarchy;
			if (active && !s_Awoken.Contains(b))
			{
				s_Awoken.Add(b);
				Send(b, "Awake");
			}
			if (b.m_Destroyed)
				return;
			bool shouldBeEnabled = active && b.enabled;
			if (shouldBeEnabled && !s_Enabled.Contains(b))
			{
				s_Enabled.Add(b);
				Send(b, "OnEnable");
			}
			else if (!shouldBeEnabled && s_Enabled.Contains(b))
			{
				s_Enabled.Remove(b);
				Send(b, "OnDisable");
			}
		}

		internal static void EnabledChanged(Behaviour b) { UpdateLifecycle(b); }

		// The active state of a GameObject (and so of its children) changed.
		internal static void RefreshActive(GameObject go)
		{
			if (s_Cloning)
				return;
			bool active = go.activeInHierarchy;
			if (!active)
				StopCoroutinesOn(go);
			foreach (Component c in go.m_Components.ToArray())
				UpdateLifecycle(c);
			foreach (Transform child in go.transform.m_Children.ToArray())
				RefreshActive(child.gameObject);
		}

		internal static void ComponentDestroyed(Component c)
		{
			if (c.m_Destroyed)
				return;
			if (c is MonoBehaviour)
			{
				if (s_Enabled.Remove(c))
					Send(c, "OnDisable");
				StopCoroutinesOf((MonoBehaviour)c);
				if (s_Awoken.Remove(c))
					Send(c, "OnDestroy");
				s_Started.Remove(c);
			}
			c.m_Destroyed = true;
			s_Components.Remove(c);
		}

		internal static void QueueDestroy(Object obj)
		{
			if (!s_DestroyQueue.Contains(obj))
				s_DestroyQueue.Add(obj);
		}

		static void FlushDestroyQueue()
		{
			while (s_DestroyQueue.Count > 0)
			{
				Object obj = s_DestroyQueue[0];
				s_DestroyQueue.RemoveAt(0);
				if (!obj.m_Destroyed)
					obj.DestroyNow();
			}
		}

		//---------------------------------------------------------------------------
		// Instantiate: the GameObject tree is copied first, then Awake/OnEnable run on the clone as on a new object.
		internal static GameObject CloneGameObject(GameObject original)
		{
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
			GameObject clone;
			s_Cloning = true;
			try
			{
				clone = CloneTree(original, null, map, pairs);
				clone.name = original.name + "(Clone)";
				foreach (KeyValuePair<Component, Component> p in pairs)
					CopyFields(p.Key, p.Value, map);
			}
			finally
			{
				s_Cloning = false;
			}
			RefreshActive(clone);
			return clone;
		}

		static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
		{
			GameObject go = new GameObject(original.name);
			go.layer = original.layer;
			if (!original.activeSelf)
				go.SetActive(false);
			map[original] = go;
			map[original.transform] = go.transform;
			if (parent != null)
				go.transform.SetParent(parent, false);
			go.transform.localPosition = original.transform.localPosition;
			go.transform.localRotation = original.transform.localRotation;
			go.transform.localScale = original.transform.localScale;
			foreach (Component c in original.m_Components)
			{
				if (c is Transform || c.m_Destroyed)
					continue;
				Component copy = go.AddComponent(c.GetType());
				map[c] = copy;
				pairs.Add(new KeyValuePair<Component, Component>(c, copy));
			}
			foreach (Transform child in original.transform.m_Children)
				CloneTree(child.gameObject, go.transform, map, pairs);
			return go;
		}

		// Engine components copy all their state; project scripts copy what Unity serializes
		// (public or [SerializeField] fields, not [NonSerialized], not readonly). References into the cloned tree are remapped.
		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
			{
				bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!engine)
					{
						if (f.IsInitOnly || f.IsNotSerialized)
							continue;
						if (!f.IsPublic && !HasAttributeNamed(f, "SerializeField"))
							continue;
					}
					f.SetValue(to, CopyValue(f.GetValue(from), map));
				}
			}
		}

		static bool HasAttributeNamed(FieldInfo f, string name)
		{
			foreach (object a in f.GetCustomAttributes(true))
				if (a.GetType().Name == name || a.GetType().Name == name + "Attribute")
					return true;
			return false;
		}

		static object CopyValue(object value, Dictionary<Object, Object> map)
		{
			Object o = value as Object;
			if (o != null)
			{
				Object mapped;
				return map.TryGetValue(o, out mapped) ? mapped : o;
			}
			Array a = value as Array;
			if (a != null && a.Rank == 1)
			{
				Array copy = (Array)a.Clone();
				for (int i = 0; i < copy.Length; i++)
				{
					Object e = copy.GetValue(i) as Object;
					Object mapped;
					if (e != null && map.TryGetValue(e, out mapped))
						copy.SetValue(mapped, i);
				}
				return copy;
			}
			return value;
		}

		//---------------------------------------------------------------------------
		// Coroutines.
		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine c = new Coroutine { m_Routine = routine, m_Owner = owner };
			s_Coroutines.Add(c);
			Step(c);
			return c;
		}

		internal static void StopCoroutine(Coroutine c)
		{
			c.m_Done = true;
			s_Coroutines.Remove(c);
		}

		static void StopCoroutinesOf(MonoBehaviour b)
		{
			foreach (Coroutine c in s_Coroutines.ToArray())
				if (c.m_Owner == (object)b)
					StopCoroutine(c);
		}

		static void StopCoroutinesOn(GameObject go)
		{
			foreach (Coroutine c in s_Coroutines.ToArray())
				if (c.m_Owner.gameObject == (object)go || !c.m_Owner.gameObject.activeInHierarchy)
					StopCoroutine(c);
		}

		// Runs the routine up to its next yield and reads what it waits for.
		static void Step(Coroutine c)
		{
			while (!c.m_Done)
			{
				bool more;
				try
				{
					more = c.m_Routine.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogError(e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace);
					more = false;
				}
				if (c.m_Done)
					return;
				if (!more)
				{
					Finish(c);
					return;
				}
				object y = c.m_Routine.Current;
				c.m_YieldFrame = Time.frameCount;
				c.m_WaitRoutine = null;
				c.m_KeepWaiting = null;
				if (y is WaitForSeconds)
				{
					c.m_Wait = Coroutine.Wait.Seconds;
					c.m_ResumeTime = Time.time + ((WaitForSeconds)y).m_Seconds;
				}
				else if (y is WaitForEndOfFrame)
					c.m_Wait = Coroutine.Wait.EndOfFrame;
				else if (y is Coroutine)
				{
					c.m_Wait = Coroutine.Wait.Routine;
					c.m_WaitRoutine = (Coroutine)y;
					if (c.m_WaitRoutine.m_Done)
						c.m_Wait = Coroutine.Wait.NextFrame;
				}
				else if (y is IEnumerator)
				{
					Coroutine child = StartCoroutine(c.m_Owner, (IEnumerator)y);
					if (child.m_Done)
						continue;
					c.m_Wait = Coroutine.Wait.Routine;
					c.m_WaitRoutine = child;
				}
				else if (y is AsyncOperation)
				{
					AsyncOperation op = (AsyncOperation)y;
					c.m_Wait = Coroutine.Wait.Condition;
					c.m_KeepWaiting = () => !op.isDone;
				}
				else
					c.m_Wait = Coroutine.Wait.NextFrame;
				return;
			}
		}

		// A finished routine resumes at once the routines that waited for it.
		static void Finish(Coroutine c)
		{
			c.m_Done = true;
			s_Coroutines.Remove(c);
			foreach (Coroutine w in s_Coroutines.ToArray())
				if (!w.m_Done && w.m_Wait == Coroutine.Wait.Routine && w.m_WaitRoutine == c)
					Step(w);
		}

		static void RunCoroutines(bool endOfFrame)
		{
			foreach (Coroutine c in s_Coroutines.ToArray())
			{
				if (c.m_Done)
					continue;
				if (c.m_Owner.m_Destroyed || !c.m_Owner.gameObject.activeInHierarchy)
				{
					StopCoroutine(c);
					continue;
				}
				bool resume;
				switch (c.m_Wait)
				{
					case Coroutine.Wait.NextFrame: resume = !endOfFrame && c.m_YieldFrame < Time.frameCount; break;
					case Coroutine.Wait.Seconds: resume = !endOfFrame && Time.time >= c.m_ResumeTime; break;
					case Coroutine.Wait.EndOfFrame: resume = endOfFrame; break;
					case Coroutine.Wait.Condition: resume = !endOfFrame && !c.m_KeepWaiting(); break;
					default: resume = false; break;
				}
				if (resume)
					Step(c);
			}
		}
	}
}
