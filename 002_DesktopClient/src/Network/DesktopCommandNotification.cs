using System;
using System.Collections;
using System.Runtime.Serialization;
using DesktopClient.Model;

namespace DesktopClient.Network
{
    public class DesktopCommandNotification : BaseNotification
    {
        /// <summary>
        /// Доступные типы сообщений
        /// </summary>
        public enum Types
        {
            None = 0,

            /// <summary>
            /// Получить данные по приглашениям (история + висячие приглашения)
            /// </summary>
            GetInvitationHistory,

            /// <summary>
            /// Подписаться/отписаться на информацию о текущих приглашениях. Если посетитель уже выбрал приглашение и ждет результата, то параметром Value нужно передать true
            /// </summary>
            Subscribe,

            /// <summary>
            /// Отписка от информации о приглашениях
            /// </summary>
            Unsubscribe,

            /// <summary>
            /// Информация о истории приглашений и ожидаемых приглашениях
            /// </summary>
            InvitationHistory,

            /// <summary>
            /// Информация о показанном приглашении
            /// </summary>
            InvitationShown,

            /// <summary>
            /// Информация о принятом приглашении
            /// </summary>
            InvitationAccepted,

            /// <summary>
            /// Информация об отклоненном приглашении
            /// </summary>
            InvitationDeclined
        }

        public Types Type { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Writes the type as the enum name text with lower-case keys "type" and "value", the same
        /// keys Parse reads.
        /// </summary>
        public string ToJson()
        {
            var command = new BaseCommand { Type = Type.ToString(), Value = Value };
            var result = App.Serialization.Serialize(command, true);

            return result;
        }

        /// <summary>
        /// Reads Value as serialized data of type T and passes defaultValue on to the deserializer.
        /// </summary>
        public T ConvertTo<T>(T defaultValue = null) where T : class
        {
            return App.Serialization.Deserialize(Value, defaultValue, true);
        }

        public void Parse(string body)
        {
            // Body that does not decode to an object leaves Type and Value unchanged.
            var data = Json.JsonDecode(body) as Hashtable;
            if (data == null)
            {
                return;
            }

            // The name match ignores case; a missing or unknown "type" throws, and a non-string
            // "value" fails the cast.
            Type = (Types)Enum.Parse(typeof(Types), (string)data["type"], true);
            Value = (string)data["value"];
        }

        [DataContract]
        public class BaseCommand
        {
            [DataMember(Name = "type")]
            public string Type { get; set; }

            [DataMember(Name = "value")]
            public string Value { get; set; }
        }
    }
}
