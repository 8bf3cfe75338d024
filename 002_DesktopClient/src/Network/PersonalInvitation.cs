/*
 * Notification whose constructor sets TimeStamp and OrderIndex to their maximum values.
 */
using System;

namespace DesktopClient.Network
{
    public class PersonalInvitation : BaseNotification
    {
        public PersonalInvitation()
        {
            TimeStamp = DateTime.MaxValue;
            OrderIndex = int.MaxValue;
        }
    }
}
