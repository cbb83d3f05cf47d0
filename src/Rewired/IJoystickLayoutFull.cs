/*
 * Declares a Rewired controller template with 88 get-only elements: 63 buttons, 11 axes, one
 * stick, three thumbsticks, eight hats and two throttles. Members are grouped in runs of one kind,
 * and several kinds reappear in a second run later in the list. Implementers must return an
 * element from every getter and supply the IControllerTemplate members too.
 */
namespace Rewired
{
public interface IJoystickLayoutFull : IControllerTemplate
{
	/// <summary>
	/// First button run, Button01 to Button54; the count continues at Button55 after the first axis
	/// run.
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
	IControllerTemplateButton Button33 { get; }
	IControllerTemplateButton Button34 { get; }
	IControllerTemplateButton Button35 { get; }
	IControllerTemplateButton Button36 { get; }
	IControllerTemplateButton Button37 { get; }
	IControllerTemplateButton Button38 { get; }
	IControllerTemplateButton Button39 { get; }
	IControllerTemplateButton Button40 { get; }
	IControllerTemplateButton Button41 { get; }
	IControllerTemplateButton Button42 { get; }
	IControllerTemplateButton Button43 { get; }
	IControllerTemplateButton Button44 { get; }
	IControllerTemplateButton Button45 { get; }
	IControllerTemplateButton Button46 { get; }
	IControllerTemplateButton Button47 { get; }
	IControllerTemplateButton Button48 { get; }
	IControllerTemplateButton Button49 { get; }
	IControllerTemplateButton Button50 { get; }
	IControllerTemplateButton Button51 { get; }
	IControllerTemplateButton Button52 { get; }
	IControllerTemplateButton Button53 { get; }
	IControllerTemplateButton Button54 { get; }
	/// <summary>
	/// First axis run, Axis01 to Axis08; numbering resumes at Axis09 after the second button run.
	/// </summary>
	IControllerTemplateAxis Axis01 { get; }
	IControllerTemplateAxis Axis02 { get; }
	IControllerTemplateAxis Axis03 { get; }
	IControllerTemplateAxis Axis04 { get; }
	IControllerTemplateAxis Axis05 { get; }
	IControllerTemplateAxis Axis06 { get; }
	IControllerTemplateAxis Axis07 { get; }
	IControllerTemplateAxis Axis08 { get; }
	/// <summary>
	/// Second button run, Button55 to Button63, bringing the buttons to 63.
	/// </summary>
	IControllerTemplateButton Button55 { get; }
	IControllerTemplateButton Button56 { get; }
	IControllerTemplateButton Button57 { get; }
	IControllerTemplateButton Button58 { get; }
	IControllerTemplateButton Button59 { get; }
	IControllerTemplateButton Button60 { get; }
	IControllerTemplateButton Button61 { get; }
	IControllerTemplateButton Button62 { get; }
	IControllerTemplateButton Button63 { get; }
	/// <summary>
	/// Axis09 to Axis11 complete the 11 axes.
	/// </summary>
	IControllerTemplateAxis Axis09 { get; }
	IControllerTemplateAxis Axis10 { get; }
	IControllerTemplateAxis Axis11 { get; }
	/// <summary>
	/// Stick01 is typed IControllerTemplateStick, a different type from the thumbstick elements
	/// that follow.
	/// </summary>
	IControllerTemplateStick Stick01 { get; }
	/// <summary>
	/// ThumbStick01 and ThumbStick02 are declared here; ThumbStick03 appears later, after the
	/// throttles.
	/// </summary>
	IControllerTemplateThumbStick ThumbStick01 { get; }
	IControllerTemplateThumbStick ThumbStick02 { get; }
	/// <summary>
	/// Hat01 to Hat04 form the first hat run; Hat05 to Hat08 follow ThumbStick03.
	/// </summary>
	IControllerTemplateHat Hat01 { get; }
	IControllerTemplateHat Hat02 { get; }
	IControllerTemplateHat Hat03 { get; }
	IControllerTemplateHat Hat04 { get; }
	/// <summary>
	/// Throttle01 and Throttle02 are the only throttle elements in this template.
	/// </summary>
	IControllerTemplateThrottle Throttle01 { get; }
	IControllerTemplateThrottle Throttle02 { get; }
	/// <summary>
	/// The third thumbstick is declared apart from the first two; its number, not its position,
	/// identifies it.
	/// </summary>
	IControllerTemplateThumbStick ThumbStick03 { get; }
	/// <summary>
	/// Hat05 to Hat08 end the list, giving eight hats in all.
	/// </summary>
	IControllerTemplateHat Hat05 { get; }
	IControllerTemplateHat Hat06 { get; }
	IControllerTemplateHat Hat07 { get; }
	IControllerTemplateHat Hat08 { get; }
}
}
