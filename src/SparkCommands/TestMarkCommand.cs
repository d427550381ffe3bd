/*
 * Builds the TestMark command, which sends the parts of a marking code to the register for
 * checking. Each part is kept as a string and written as a child element. An optional p1291
 * element holding the quantity fraction is attached only through SetMeasuredUnit, and each of its
 * two parts is written only when set.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands
{
    [XmlRoot("TestMark")]
    public class TestMarkCommand
    {
        /// <summary>
        /// Needed by XmlSerializer; leaves every field null.
        /// </summary>
        public TestMarkCommand() { }

        /// <param name="p1023">Количество в упаковке. Значение указывается без разделительного символа, комбинацию целой и дробной части числа задает тег p1291</param>
        public TestMarkCommand(string p2000, string p2003, string p2102, string p1023, string p2108)
        {
            P2000 = p2000;
            P2003 = p2003;
            P2102 = p2102;
            // Copied as given; nothing here checks lengths, hex form or digits.
            P1023 = p1023;
            P2108 = p2108;
        }

        /// <summary>
        /// штриход код в HEX
        /// </summary>
        [XmlElement("p2000")]
        public string P2000 { get; set; }

        /// <summary>
        /// GTIN К вывлдений маркировке «Честный знак», представлен в виде поля длиной 14 символов
        /// </summary>
        [XmlElement("p2003")]
        public string P2003 { get; set; }

        /// <summary>
        /// Номер для контроля проверки кода товара. Длина 10 символов
        /// </summary>
        [XmlElement("p2102")]
        public string P2102 { get; set; }
        
        /// <summary>
        /// Количество в упаковке. Значение указывается без разделительного символа, комбинацию целой и дробной части числа задает тег p1291
        /// </summary>
        [XmlElement("p1023")]
        public string P1023 { get; set; }

        /// <summary>
        /// Код товара в виде маркировки товаров нанесенных лазером в HEX
        /// </summary>
        [XmlElement("p2108")]
        public string P2108 { get; set; }

        /// <summary>
        /// Stays null unless SetMeasuredUnit is called; while it is null, XmlSerializer writes no
        /// p1291 element.
        /// </summary>
        [XmlElement("p1291")]
        public TestP1291Tag P1291 {get; set; }

        public bool ShouldSerializeP1291()
        {
            return P1291 != null;
        }

        /// <summary>
        /// Replaces any earlier tag; numerator becomes p1293 and denominator becomes p1294.
        /// </summary>
        public void SetMeasuredUnit(string numerator, string denominator)
        {
            P1291 = new TestP1291Tag(numerator, denominator);
        }
    }
    
    /// <summary>
    /// Мера количества товара
    /// </summary>
    [System.Serializable()]
    public class TestP1291Tag
    {
        /// <summary>
        /// Needed by XmlSerializer for reading and writing the tag.
        /// </summary>
        public TestP1291Tag() { }

        public TestP1291Tag(string numerator, string denominator)
        {
            P1293 = numerator;
            P1294 = denominator;
        }

        /// <summary>
        /// Количество товара в упаковке с целой частью
        /// </summary>
        [XmlElement("p1293")]
        public string P1293 { get; set; }

        /// <summary>
        /// XmlSerializer calls this by name and omits the p1293 element when it returns false, so a
        /// tag built with a null numerator writes only p1294.
        /// </summary>
        public bool ShouldSerializeP1293()
        {
            return P1293 != null;
        }

        /// <summary>
        /// Количество товара в упаковке с дробной частью
        /// </summary>
        [XmlElement("p1294")]
        public string P1294 { get; set; }
        
        /// <summary>
        /// Same rule for p1294: a null denominator drops the element.
        /// </summary>
        public bool ShouldSerializeP1294()
        {
            return P1294 != null;
        }
    }
}
