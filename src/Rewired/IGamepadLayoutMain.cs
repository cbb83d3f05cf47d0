/*
 * Declares a Rewired controller template with 29 get-only elements: 22 buttons, four axes, two
 * thumbsticks and one d-pad. Implementers must supply each getter plus the members of
 * IControllerTemplate.
 */
namespace Rewired
{
public interface IGamepadLayoutMain : IControllerTemplate
{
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
	/// <summary>
	/// Numbering is per element kind, so Button15 follows Axis02 and declaration order does not
	/// match button order.
	/// </summary>
	IControllerTemplateAxis Axis01 { get; }
	IControllerTemplateAxis Axis02 { get; }
	IControllerTemplateButton Button15 { get; }
	IControllerTemplateButton Button16 { get; }
	IControllerTemplateAxis Axis03 { get; }
	IControllerTemplateAxis Axis04 { get; }
	IControllerTemplateButton Button17 { get; }
	IControllerTemplateButton Button18 { get; }
	IControllerTemplateButton Button19 { get; }
	IControllerTemplateButton Button20 { get; }
	IControllerTemplateButton Button21 { get; }
	IControllerTemplateButton Button22 { get; }
	/// <summary>
	/// Two thumbsticks and one d-pad finish the template as its only non-button, non-axis elements.
	/// </summary>
	IControllerTemplateThumbStick ThumbStick01 { get; }
	IControllerTemplateThumbStick ThumbStick02 { get; }
	IControllerTemplateDPad DPad01 { get; }
}
}
