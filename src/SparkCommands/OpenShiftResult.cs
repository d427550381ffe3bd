using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    /// <summary>
    /// Результат команды открытия смены
    /// </summary>
    [XmlRoot(ElementName="OpenShift")]
    public class OpenShiftResult : CommandResultBase
    {
        /// <summary>
        /// Номер рабочей смены
        /// </summary>
        [XmlAttribute(AttributeName = "Shift")]
        public uint Shift { get; set; }
        /// <summary>
        /// Номер ФД
        /// </summary>
        [XmlAttribute(AttributeName = "FD")]
        public uint Fd { get; set; }
        /// <summary>
        /// ФП
        /// </summary>
        [XmlAttribute(AttributeName = "FP")]
        public ulong Fp { get; set; }
        /// <summary>
        /// ОКПО пользователя при работе с выделенным пользователем при первой регистрации ККТ
        /// </summary>
        [XmlAttribute(AttributeName = "OKP")]
        public string Okp { get; set; }

        public bool ShouldSerializeOkp()
        {
            return !String.IsNullOrEmpty(Okp);
        }
        /// <summary>
        /// Текст сообщения оператора
        /// </summary>
        [XmlAttribute(AttributeName = "MsgOFD")]
        public string MsgOfd { get; set; }

        public bool ShouldSerializeMsgOfd()
        {
            return !String.IsNullOrEmpty(MsgOfd);
        }
    }
}
