// Stand-in for Rewired (the input system plug-in): ReInput, Joystick, controller events, templates and extensions.
// A joystick is a device this build lacks, so the joystick list starts empty. A host or test attaches one with the
// stand-in-only calls ReInput.AttachJoystick / ReInput.DetachJoystick (which raise the connect / disconnect events)
// and drives it with Joystick.SetButton / Joystick.SetAxis. Such a device has no template and no extension.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
	public enum ControllerType
	{
		Keyboard = 0,
		Mouse = 1,
		Joystick = 2,
		Custom = 20,
	}

	public class ControllerStatusChangedEventArgs : EventArgs
	{
		public string name { get; private set; }
		public int controllerId { get; private set; }
		public ControllerType controllerType { get; private set; }

		public ControllerStatusChangedEventArgs(string name, int controllerId, ControllerType controllerType)
		{
			this.name = name;
			this.controllerId = controllerId;
			this.controllerType = controllerType;
		}
	}

	/// <summary>A joystick: buttons and axes whose values the host or a test sets.</summary>
	public class Joystick
	{
		/// <summary>One axis of the device; value in -1..1.</summary>
		public class Axis
		{
			public float value { get; internal set; }
		}

		private readonly bool[] m_Buttons;
		private readonly List<Axis> m_Axes;

		public string name { get; private set; }
		public int id { get; internal set; }
		public int buttonCount { get { return m_Buttons.Length; } }
		public int axisCount { get { return m_Axes.Count; } }
		public IList<Axis> Axes { get; private set; }

		/// <summary>Stand-in only: a device with this name and these counts, all released and centred.</summary>
		public Joystick(string name, int buttonCount, int axisCount)
		{
			this.name = name;
			m_Buttons = new bool[buttonCount];
			m_Axes = new List<Axis>(axisCount);
			for (int i = 0; i < axisCount; i++)
				m_Axes.Add(new Axis());
			Axes = m_Axes.AsReadOnly();
			id = -1;
		}

		public bool GetButton(int index)
		{
			return index >= 0 && index < m_Buttons.Length && m_Buttons[index];
		}

		/// <summary>The template the device maps to: none here, so null.</summary>
		public T GetTemplate<T>() where T : IControllerTemplate
		{
			return default(T);
		}

		/// <summary>The extension of that kind the device offers: none here, so null.</summary>
		public T GetExtension<T>() where T : class
		{
			return null;
		}

		/// <summary>Stand-in only: presses or releases a button.</summary>
		public void SetButton(int index, bool pressed)
		{
			m_Buttons[index] = pressed;
		}

		/// <summary>Stand-in only: moves an axis (clamped to -1..1).</summary>
		public void SetAxis(int index, float value)
		{
			m_Axes[index].value = Math.Max(-1f, Math.Min(1f, value));
		}
	}

	public class ConfigVars
	{
		public bool alwaysUseUnityInput;
		public bool useXInput = true;
	}

	public class ControllerHelper
	{
		internal readonly List<Joystick> m_Joysticks = new List<Joystick>();

		public IList<Joystick> Joysticks { get; private set; }

		internal ControllerHelper()
		{
			Joysticks = m_Joysticks.AsReadOnly();
		}
	}

	public static class ReInput
	{
		private static int m_NextId;

		public static ControllerHelper controllers { get; private set; } = new ControllerHelper();
		public static ConfigVars configuration { get; private set; } = new ConfigVars();

		public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
		public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

		/// <summary>Stand-in only: plugs a joystick in (gives it an id) and raises ControllerConnectedEvent.</summary>
		public static void AttachJoystick(Joystick joystick)
		{
			if (controllers.m_Joysticks.Contains(joystick))
				return;
			joystick.id = m_NextId++;
			controllers.m_Joysticks.Add(joystick);
			Action<ControllerStatusChangedEventArgs> handler = ControllerConnectedEvent;
			if (handler != null)
				handler(new ControllerStatusChangedEventArgs(joystick.name, joystick.id, ControllerType.Joystick));
		}

		/// <summary>Stand-in only: unplugs a joystick and raises ControllerDisconnectedEvent.</summary>
		public static void DetachJoystick(Joystick joystick)
		{
			if (!controllers.m_Joysticks.Remove(joystick))
				return;
			Action<ControllerStatusChangedEventArgs> handler = ControllerDisconnectedEvent;
			if (handler != null)
				handler(new ControllerStatusChangedEventArgs(joystick.name, joystick.id, ControllerType.Joystick));
		}

		/// <summary>Stand-in only: unplugs every joystick (raising the events) and resets the configuration flags.</summary>
		public static void Reset()
		{
			while (controllers.m_Joysticks.Count > 0)
				DetachJoystick(controllers.m_Joysticks[controllers.m_Joysticks.Count - 1]);
			configuration = new ConfigVars();
		}
	}

	// Controller templates: a device seen through a standard layout. The layouts themselves (IGamepadLayoutMain ...)
	// extend IControllerTemplate; these are their elements.
	public interface IControllerTemplate
	{
	}

	public interface IControllerTemplateElement
	{
	}

	public interface IControllerTemplateButton : IControllerTemplateElement
	{
		bool value { get; }
	}

	public interface IControllerTemplateAxis : IControllerTemplateElement
	{
		float value { get; }
	}

	public interface IControllerTemplateDPad : IControllerTemplateElement
	{
		Vector2 value { get; }
	}

	public interface IControllerTemplateThumbStick : IControllerTemplateElement
	{
		IControllerTemplateAxis horizontal { get; }
		IControllerTemplateAxis vertical { get; }
		IControllerTemplateButton press { get; }
	}

	public interface IControllerTemplateStick : IControllerTemplateElement
	{
	}

	public interface IControllerTemplateStick6D : IControllerTemplateElement
	{
	}

	public interface IControllerTemplateYoke : IControllerTemplateElement
	{
	}

	public interface IControllerTemplateThrottle : IControllerTemplateElement
	{
	}

	public interface IControllerTemplateHat : IControllerTemplateElement
	{
	}
}

namespace Rewired
{
	public static class ControllerExtensions
	{
		/// <summary>Marks a PlayStation 4 compatible pad.</summary>
		public interface IDualShock4Extension
		{
		}
	}
}
