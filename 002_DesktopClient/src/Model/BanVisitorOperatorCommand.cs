/*
 * Operator command that carries a visitor id. Executing it bans that visitor. An empty id or an
 * unknown visitor does nothing, and any exception is passed to ExceptionManager.
 */
using System;
using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    [DataContract]
    public class BanVisitorOperatorCommand : OperatorCommand
    {
        [DataMember]
        public string VisitorId;

        /// <summary>
        /// Returns the base type, so the result can be encoded or sent like any other command.
        /// </summary>
        public static OperatorCommand Create(string visitorId)
        {
            return new BanVisitorOperatorCommand() {VisitorId = visitorId};
        }
        public override void Execute()
        {
            if (string.IsNullOrEmpty(this.VisitorId))
                return;

            try
            {
                Visitor visitor = App.Visitors.GetById(VisitorId);
                if (visitor == null)
                    return;

                App.Ban.Ban(visitor, false);
            }
            catch (Exception e)
            {
                ExceptionManager.Error(e, "OperatorHelper", "Error while execuing command " + GetType().FullName);
            }
        }
    }
}
