/*
 * Rewired controller template exposing three read-only axis elements, Axis01 to Axis03.
 */
namespace Rewired
{
public interface IAxisCalibration : IControllerTemplate
{
	IControllerTemplateAxis Axis01 { get; }
	IControllerTemplateAxis Axis02 { get; }
	IControllerTemplateAxis Axis03 { get; }
}
}
