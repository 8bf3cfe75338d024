using System;


namespace DesktopClient.Model
{
    /// <summary>
    /// Atribut, используемый в генерирации таблицы посетителя для свойств посетителя
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    [Serializable]
    public class PropertyDescriptionAttribute : Attribute
    {
        /// <summary>Описание, которое будет показано в таблице посетителя</summary>
        public string Description { get; set; }

        /// <summary>
        /// Format string applied to the value when it is shown in the visitor table.
        /// </summary>
        public string StringFormat { get; set; }

        public string Style { get; set; }
        public string SelectableStyle { get; set; }

        /// <summary>
        /// Позиция показа свойства в таблице
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Ширина колонки. Не влияет на текущего пользователя
        /// </summary>
        public int ColumnWidth { get; set; }

        /// <summary>
        /// Свойство асинхронно
        /// </summary>
        public bool IsAsync { get; set; }

        /// <summary>
        /// Свойство невидимое текущему изпользователю
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Type of the value converter used when the column is bound; ConverterParameter is passed
        /// along with it.
        /// </summary>
        public Type Converter { get; set; }

        public bool Direct { get; set; }

        public string ConverterParameter { get; set; }

        public PropertyDescriptionAttribute(string description)
        {
            Description = description;
            // Properties without an explicit Position get 100, so the ones that set a smaller
            // value come first.
            Position = 100;            
        }
    }
}
