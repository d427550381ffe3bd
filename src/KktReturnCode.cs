/*
 * Defines the result codes a KKT method can return as unsigned 32-bit enum values. Each value
 * carries its human-readable Russian description in a ReturnCode attribute, so one member holds
 * both the raw code and its text. The codes fall into groups: general errors, operand errors,
 * registration, printer and cash drawer, and clock and server exchange.
 */
namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    /// <summary>Return codes of KKT methods.</summary>
    enum KktReturnCode : uint
    {
        /// <summary>
        /// Zero is the only success code; every other member reports a failure or a warning.
        /// </summary>
        [Attributes.ReturnCode("Нет ошибок")]
        Rc0 = 0x0000,

        [Attributes.ReturnCode("Неизвестная операция")]
        Rc1 = 0x0001,

        [Attributes.ReturnCode("Недостаточно памяти для выполнения операции")]        
        Rc2 = 0x0002,

        [Attributes.ReturnCode("Операция не задана")]        
        Rc3 = 0x0003,

        /// <summary>
        /// Values are sparse: 4, 6, 7 and 603 have no member, so casting such a raw code gives a
        /// value with no ReturnCode attribute and no text.
        /// </summary>
        [Attributes.ReturnCode("Структура для возвращаемых значений не задана")]        
        Rc5 = 0x0005,

        [Attributes.ReturnCode("Неудача при записи данных в долговременную память")]        
        Rc8 = 0x0008,

        /// <summary>
        /// Each member name holds the decimal code and the value holds the same number in hex, e.g.
        /// Rc200 = 0x00C8 = 200 and Rc500 = 0x01F4 = 500.
        /// </summary>
        [Attributes.ReturnCode("У команды есть не правильно заданные операнды")]        
        Rc200 = 0x00C8,

        [Attributes.ReturnCode("У команды есть не заданные операнды")]        
        Rc201 = 0x00C9,

        [Attributes.ReturnCode("ККТ не зарегистрирована")]        
        Rc300 = 0x012C,

        /// <summary>
        /// The 500–511 block covers printer and cash drawer states, including the low-paper and
        /// feed-button conditions.
        /// </summary>
        [Attributes.ReturnCode("Нет бумаги в принтере")]        
        Rc500 = 0x01F4,

        [Attributes.ReturnCode("Крышка принтера открыта")]        
        Rc501 = 0x01F5,

        [Attributes.ReturnCode("Состояние принтера не рабочее (OFFLINE)")]        
        Rc502 = 0x01F6,

        [Attributes.ReturnCode("Ошибка резака")]        
        Rc503 = 0x01F7,

        [Attributes.ReturnCode("Есть другая ошибка принтера")]        
        Rc504 = 0x01F8,

        [Attributes.ReturnCode("Принтер выключен")]        
        Rc505 = 0x01F9,

        [Attributes.ReturnCode("Бумага заканчивается")]        
        Rc506 = 0x01FA,

        [Attributes.ReturnCode("Сигнал денежного ящика имеет высокий уровень")]        
        Rc507 = 0x01FB,

        [Attributes.ReturnCode("Ошибка денежного ящика")]        
        Rc508 = 0x01FC,

        [Attributes.ReturnCode("\"принтер занят")]        
        Rc509 = 0x01FD,

        [Attributes.ReturnCode("Печатная форма документа не была завершена (сбой принтера)")]        
        Rc510 = 0x01FE,

        [Attributes.ReturnCode("Нажата кнопка прогона бумаги")]        
        Rc511 = 0x01FF,

        [Attributes.ReturnCode("\"ошибка RTC при выдаче команды \"\"Прочитать дату/время ККТ\"\"\"")]
        Rc600 = 0x0258,

        [Attributes.ReturnCode("\"ошибка RTC при выдаче команды \"\"Установить дату/время ККТ\"\"\"")]
        Rc601 = 0x0259,

        /// <summary>
        /// Here the KKT refuses a clock setting that is earlier than its last fiscal document.
        /// </summary>
        [Attributes.ReturnCode("Новые дата и время меньше даты и времени последнего оформленного фискального документа")]
        Rc602 = 0x025A,

        [Attributes.ReturnCode("Ошибка: не удалось связаться с сервером ОИСМ")]        
        Rc604 = 0x025C,

        [Attributes.ReturnCode("Ошибка: получен пустой ответ от ОИСМ")]        
        Rc605 = 0x025D,

        [Attributes.ReturnCode("Ошибка: не удалось связаться с сервером ОКП")]        
        Rc606 = 0x025E,

        [Attributes.ReturnCode("Ошибка: получен пустой ответ от ОКП")]        
        Rc607 = 0x025F,

        /// <summary>
        /// The 604–608 block covers exchange with the ОИСМ and ОКП servers.
        /// </summary>
        [Attributes.ReturnCode("Общая ошибка работы с ОКП")]        
        Rc608 = 0x0260,
    }
}
