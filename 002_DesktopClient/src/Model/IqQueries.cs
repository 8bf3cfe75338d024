/*
 * IQ query kinds, each paired through EnumDescription with a consultant: prefixed string, covering
 * visitor lists and diffs, history, triggers, initialization, operators, metadata, quick responses
 * and seizing a visitor.
 */
namespace DesktopClient.Model
{
    public enum IqQueries
    {
        [EnumDescription("consultant:visitorlist")]
        VisitorList,
        [EnumDescription("consultant:history")]
        MessageHistory,
        [EnumDescription("consultant:trigger")]
        SetTrigger,
        [EnumDescription("consultant:init")]
        Initialize,
        [EnumDescription("consultant:operatorlist")]
        OperatorList,
        [EnumDescription("consultant:visitorlistdiff")]
        VisitorListDiff,
        [EnumDescription("consultant:visitormeta")]
        VisitorMeta,
        [EnumDescription("consultant:quickresponse")]
        QuickResponse,
		[EnumDescription("consultant:seizevisitor")]
		SeizeVisitor
	}
}
