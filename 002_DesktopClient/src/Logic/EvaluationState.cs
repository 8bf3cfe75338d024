/*
 * Whether an evaluation is still active or has expired.
 */
namespace DesktopClient.Logic
{
	public enum EvaluationState
	{
		Active,
		Expired,
	}
}
