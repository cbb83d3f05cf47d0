/*
 * Declares a Rewired controller template with 41 get-only elements: four axes, 32 buttons, two
 * hats, two throttles and one IControllerTemplateStick6D element. Implementers must return an
 * element from each getter and supply the IControllerTemplate members as well.
 */
namespace Rewired
{
public interface IThrottleLayout : IControllerTemplate
{
	/// <summary>
	/// Axes Axis01 to Axis04 come before the buttons, as in the side gamepad layout.
	/// </summary>
	IControllerTemplateAxis Axis01 { get; }
	IControllerTemplateAxis Axis02 { get; }
	IControllerTemplateAxis Axis03 { get; }
	IControllerTemplateAxis Axis04 { get; }
	/// <summary>
	/// Buttons run Button01 to Button32 with no gaps and no other element kind mixed in.
	/// </summary>
	IControllerTemplateButton Button01 { get; }
	IControllerTemplateButton Button02 { get; }
	IControllerTemplateButton Button03 { get; }
	IControllerTemplateButton Button04 { get; }
	IControllerTemplateButton Button05 { get; }
	IControllerTemplateButton Button06 { get; }
	IControllerTemplateButton Button07 { get; }
	IControllerTemplateButton Button08 { get; }
	IControllerTemplateButton Button09 { get; }
	IControllerTemplateButton Button10 { get; }
	IControllerTemplateButton Button11 { get; }
	IControllerTemplateButton Button12 { get; }
	IControllerTemplateButton Button13 { get; }
	IControllerTemplateButton Button14 { get; }
	IControllerTemplateButton Button15 { get; }
	IControllerTemplateButton Button16 { get; }
	IControllerTemplateButton Button17 { get; }
	IControllerTemplateButton Button18 { get; }
	IControllerTemplateButton Button19 { get; }
	IControllerTemplateButton Button20 { get; }
	IControllerTemplateButton Button21 { get; }
	IControllerTemplateButton Button22 { get; }
	IControllerTemplateButton Button23 { get; }
	IControllerTemplateButton Button24 { get; }
	IControllerTemplateButton Button25 { get; }
	IControllerTemplateButton Button26 { get; }
	IControllerTemplateButton Button27 { get; }
	IControllerTemplateButton Button28 { get; }
	IControllerTemplateButton Button29 { get; }
	IControllerTemplateButton Button30 { get; }
	IControllerTemplateButton Button31 { get; }
	IControllerTemplateButton Button32 { get; }
	/// <summary>
	/// Two hats and then two throttles follow the buttons, each pair sharing one element type.
	/// </summary>
	IControllerTemplateHat Hat01 { get; }
	IControllerTemplateHat Hat02 { get; }
	IControllerTemplateThrottle Throttle01 { get; }
	IControllerTemplateThrottle Throttle02 { get; }
	/// <summary>
	/// The last element is the only one here typed IControllerTemplateStick6D.
	/// </summary>
	IControllerTemplateStick6D Stick6D01 { get; }
}
}
