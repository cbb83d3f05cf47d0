// Stand-in for part of the Unity engine: the object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour). Objects register with EngineLoop, which runs their messages; AddComponent calls Awake and OnEnable
// as Unity does, Destroy sends OnDisable/OnDestroy, Instantiate clones a GameObject with its components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	//---------------------------------------------------------------------------
	public class Object
	{
		string m_Name = "";
		internal bool m_Destroyed;
		static int s_NextId = 1;
		readonly int m_InstanceId = s_NextId++;

		public virtual string name { get { return m_Name; } set { m_Name = value; } }

		// Unity's null: a destroyed object compares equal to null.
		static bool IsNullOrDestroyed(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }

		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNullOrDestroyed(a), bn = IsNullOrDestroyed(b);
			if (an || bn)
				return an && bn;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }

		public static implicit operator bool(Object o) { return !IsNullOrDestroyed(o); }

		public override bool Equals(object other) { return other is Object o ? this == o : (other == null && m_Destroyed); }
		public override int GetHashCode() { return m_InstanceId; }
		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		// Inside a frame the object goes at the end of the current phase, as in Unity; outside a frame at once.
		public static void Destroy(Object obj)
		{
			if (IsNullOrDestroyed(obj))
				return;
			if (EngineLoop.InFrame)
				EngineLoop.QueueDestroy(obj);
			else
				obj.DestroyNow();
		}

		public static void DestroyImmediate(Object obj)
		{
			if (!IsNullOrDestroyed(obj))
				obj.DestroyNow();
		}

		internal virtual void DestroyNow() { m_Destroyed = true; }

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject;
			if (go == null && target is Component)
				go = ((Component)target).gameObject;
			if (go != null)
				go.transform.root.gameObject.m_DontDestroyOnLoad = true;
		}

		// Assets (meshes, materials, textures) copy themselves; a GameObject is cloned with its children and components.
		public static Object Instantiate(Object original)
		{
			if (IsNullOrDestroyed(original))
				throw new ArgumentException("The Object you want to instantiate is null.");
			Object clone = original.CloneObject();
			if (!(clone is GameObject || clone is Component))
				clone.name = original.name + "(Clone)";
			return clone;
		}

		public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }

		internal virtual Object CloneObject()
		{
			Object o = (Object)MemberwiseClone();
			o.m_Destroyed = false;
			return o;
		}
	}

	//---------------------------------------------------------------------------
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_Components = new List<Component>();
		Transform m_Transform;
		bool m_ActiveSelf = true;
		internal bool m_DontDestroyOnLoad;

		public int layer;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			this.name = name;
			m_Transform = new Transform();
			m_Transform.m_GameObject = this;
			m_Components.Add(m_Transform);
			EngineLoop.Register(this);
		}

		public Transform transform { get { return m_Transform; } }
		public bool activeSelf { get { return m_ActiveSelf; } }

		internal bool activeInHierarchy
		{
			get
			{
				for (Transform t = m_Transform; t != null; t = t.parent)
					if (!t.gameObject.m_ActiveSelf)
						return false;
				return true;
			}
		}

		public void SetActive(bool value)
		{
			if (m_Destroyed || m_ActiveSelf == value)
				return;
			m_ActiveSelf = value;
			EngineLoop.RefreshActive(this);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type componentType)
		{
			if (componentType == typeof(Transform))
				return m_Transform;
			Component c = (Component)Activator.CreateInstance(componentType, true);
			c.m_GameObject = this;
			c.name = name;
			m_Components.Add(c);
			EngineLoop.ComponentAdded(c);
			return c;
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (Component c in m_Components)
				if (!c.m_Destroyed && type.IsInstanceOfType(c))
					return c;
			return null;
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			CollectInChildren(this, includeInactive, list);
			return list.ToArray();
		}

		static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
		{
			if (!includeInactive && !go.activeInHierarchy)
				return;
			foreach (Component c in go.m_Components)
				if (!c.m_Destroyed && c is T)
					list.Add((T)(object)c);
			foreach (Transform child in go.transform.m_Children)
				CollectInChildren(child.gameObject, includeInactive, list);
		}

		// An active object by name, or by a path "a/b/c" of parent names ("/a/b": a is at the top).
		public static GameObject Find(string name)
		{
			bool fromTop = name.StartsWith("/");
			string[] parts = name.Trim('/').Split('/');
			foreach (GameObject go in EngineLoop.LiveGameObjects())
			{
				if (!go.activeInHierarchy || go.name != parts[parts.Length - 1])
					continue;
				Transform t = go.transform;
				bool match = true;
				for (int i = parts.Length - 2; i >= 0 && match; i--)
				{
					t = t.parent;
					match = t != null && t.name == parts[i];
				}
				if (match && (!fromTop || t.parent == null))
					return go;
			}
			return null;
		}

		internal override void DestroyNow()
		{
			if (m_Destroyed)
				return;
			foreach (Transform child in m_Transform.m_Children.ToArray())
				child.gameObject.DestroyNow();
			for (int i = m_Components.Count - 1; i >= 0; i--)
				EngineLoop.ComponentDestroyed(m_Components[i]);
			if (m_Transform.parent != null)
				m_Transform.parent.m_Children.Remove(m_Transform);
			m_Destroyed = true;
			EngineLoop.Unregister(this);
		}

		internal override Object CloneObject() { return EngineLoop.CloneGameObject(this); }
	}

	//---------------------------------------------------------------------------
	public class Component : Object
	{
		internal GameObject m_GameObject;

		public GameObject gameObject { get { return m_GameObject; } }
		public Transform transform { get { return m_GameObject.transform; } }

		public override string name
		{
			get { return m_GameObject != null ? m_GameObject.name : base.name; }
			set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
		}

		public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
		public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }

		internal override void DestroyNow()
		{
			if (m_Destroyed)
				return;
			if (this is Transform)
				return;
			EngineLoop.ComponentDestroyed(this);
			m_GameObject.m_Components.Remove(this);
		}

		// Instantiate(component) clones its GameObject and returns the matching component of the clone.
		internal override Object CloneObject()
		{
			GameObject clone = (GameObject)m_GameObject.CloneObject();
			int index = m_GameObject.m_Components.IndexOf(this);
			return clone.m_Components[index];
		}
	}

	//---------------------------------------------------------------------------
	public class Transform : Component
	{
		internal readonly List<Transform> m_Children = new List<Transform>();
		Transform m_Parent;

		public Vector3 localPosition = Vector3.zero;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public Transform parent
		{
			get { return m_Parent; }
			set { SetParent(value, true); }
		}

		internal Transform root
		{
			get
			{
				Transform t = this;
				while (t.m_Parent != null)
					t = t.m_Parent;
				return t;
			}
		}

		public int childCount { get { return m_Children.Count; } }

		public Transform GetChild(int index) { return m_Children[index]; }

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (parent == m_Parent)
				return;
			for (Transform t = parent; t != null; t = t.m_Parent)
				if (t == this)
					return;
			Vector3 pos = position;
			Quaternion rot = rotation;
			Vector3 scale = lossyScale;
			if (m_Parent != null)
				m_Parent.m_Children.Remove(this);
			m_Parent = parent;
			if (parent != null)
				parent.m_Children.Add(this);
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
				localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
			}
			EngineLoop.RefreshActive(gameObject);
		}

		static float Div(float a, float b) { return b != 0f ? a / b : a; }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return m_Parent != null ? m_Parent.localToWorldMatrix * local : local;
			}
		}

		public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

		public Vector3 position
		{
			get { return m_Parent != null ? m_Parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition; }
			set { localPosition = m_Parent != null ? m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
		}

		public Quaternion rotation
		{
			get { return m_Parent != null ? m_Parent.rotation * localRotation : localRotation; }
			set { localRotation = m_Parent != null ? Inverse(m_Parent.rotation) * value : value; }
		}

		internal Vector3 lossyScale
		{
			get
			{
				Vector3 s = localScale;
				for (Transform t = m_Parent; t != null; t = t.m_Parent)
					s = new Vector3(s.x * t.localScale.x, s.y * t.localScale.y, s.z * t.localScale.z);
				return s;
			}
		}

		static Quaternion Inverse(Quaternion q)
		{
			float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
			return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
		}

		public Vector3 TransformPoint(Vector3 position) { return localToWorldMatrix.MultiplyPoint3x4(position); }
	}

	//---------------------------------------------------------------------------
	public class Behaviour : Component
	{
		bool m_Enabled = true;

		public bool enabled
		{
			get { return m_Enabled; }
			set
			{
				if (m_Enabled == value)
					return;
				m_Enabled = value;
				EngineLoop.EnabledChanged(this);
			}
		}

		internal bool isActiveAndEnabled { get { return m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy; } }
	}

	//---------------------------------------------------------------------------
	public class MonoBehaviour : Behaviour
	{
		// Runs the routine at once up to its first yield; null (with an error) when the GameObject is inactive.
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null)
				throw new NullReferenceException("routine is null");
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			return EngineLoop.StartCoroutine(this, routine);
		}

		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null)
				EngineLoop.StopCoroutine(routine);
		}
	}
}
