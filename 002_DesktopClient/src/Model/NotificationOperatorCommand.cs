using System;
using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    /// <summary>
    /// Carries an operator-to-operator notification (e.g. a text message) over the command
    /// channel; on arrival it is handed to the sending operator's conversation.
    /// </summary>
    [DataContract]
    [KnownType(typeof(OperatorTextMessage))]
    public class NotificationOperatorCommand : OperatorCommand
    {
        /// <summary>
        /// Declared as the base type, and the KnownType on the class lets an OperatorTextMessage
        /// deserialize here.
        /// </summary>
        [DataMember]
        public OperatorBaseNotification Notification;

        public static OperatorCommand Create(OperatorBaseNotification notification)
        {
            return new NotificationOperatorCommand { Notification = notification };
        }

        public override void Execute()
        {
            // Without a sender login there is no conversation to hand the notification to.
            if (Notification == null || string.IsNullOrEmpty(Notification.From))
                return;

            try
            {
                var sender = App.Operators.GetByLogin(Notification.From);
                // An unknown login comes back as DefaultOperator, so that is checked rather than
                // null.
                if (sender == Operator.DefaultOperator)
                {
                    Log.Warning("OperatorHelper", "Notification from an unknown operator " + Notification.From);
                    return;
                }

                sender.ReceiveNotification(Notification);
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "OperatorHelper", "Error while execuing command " + GetType().FullName);
            }
        }
    }
}
