/*
 * Evaluation kinds with explicit values: Undefined is zero and the others are distinct powers of
 * two.
 */
using System.Xml.Serialization;

namespace DesktopClient.Logic
{
	public enum EvaluationType
	{
		Undefined = 0,
		Trial = 2,
		Payed = 4,
		Limited = 16,
		Gift = 32,
		Pro = 64
	}
}
