/*
 * A serializable operator command that carries a visitor id and a message. Execute looks up an
 * existing visitor and pushes the message to it. Empty ids and unknown visitors are ignored, and
 * errors are logged.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    [DataContract]
    public class PushVisitorInformationOperatorCommand : OperatorCommand
    {
        [DataMember]
        public string VisitorId;

        [DataMember]
        public string Message;

        public static OperatorCommand Create(string visitorId, string message)
        {
            return new PushVisitorInformationOperatorCommand
            {
                VisitorId = visitorId,
                Message = message
            };
        }

        public override void Execute()
        {
            if (string.IsNullOrEmpty(VisitorId)) return;

            try
            {
                // Uses lookup only, so no visitor is created.
                var visitor = App.Visitors.GetById(VisitorId);
                if (visitor == null) return;

                // Passes false where the phone-call notice passes true.
                visitor.PushInformation(Message, false);
            }
            catch (System.Exception ex)
            {
                ExceptionManager.Error(ex, "OperatorHelper", "Error while execuing command " + GetType().FullName);
            }
        }
    }
}
