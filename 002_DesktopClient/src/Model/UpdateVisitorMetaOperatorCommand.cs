/*
 * Command that refreshes a visitor's metadata, but only when that visitor currently has an open
 * chat. Create builds it from a visitor id; the id is its one serialized field. Execute checks, in
 * order: the id, that the visitor can be looked up, and that an open chat belongs to them. The
 * refresh runs only when all three pass.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    [DataContract]
    public class UpdateVisitorMetaOperatorCommand : OperatorCommand
    {
        [DataMember] public string VisitorId;

        public static OperatorCommand Create(string visitorId)
        {
            return new UpdateVisitorMetaOperatorCommand { VisitorId = visitorId };
        }

        public override void Execute()
        {
            // A null or empty id stops here, before any lookup is attempted.
            if (string.IsNullOrEmpty(VisitorId))
            {
                return; // bad data
            }

            try
            {
                var visitor = App.Visitors.GetById(VisitorId);
                if (visitor == null)
                {
                    return;
                }

                // Both sides are cast to object, so this matches the same visitor instance by
                // reference; an overloaded == on the visitor type is bypassed.
                var chat = App.Router.OpenChats.FirstOrDefault(ch => (object)ch.Visitor == (object)visitor);
                if (chat == null)
                {
                    return;
                }

                visitor.Meta.Update();
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "OperatorHelper", "Error while execuing command " + GetType().FullName);
            }
        }
    }
}
