/*
 * Loads the custom driver parameters from the config section once, into a static list, and exposes
 * them as an enumerable. It also lets code add or remove parameters at run time. The list is
 * filled by the static constructor, which runs on the first access to any member.
 */
using System.Collections.Generic;
using System.Configuration;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.AppConfig.Data
{
    // <summary>
    //     Структура для хранения информации о параметрах
    // </summary> 
    public class CustomDriverParameter
    {
        /// <summary>
        /// Only the constructor sets these fields, so a parameter cannot change after it is
        /// created.
        /// </summary>
        private string name;
        private string value;

        public string Name
        {
            get { return name; }
        }
        public string Value
        {
            get { return value; }
        }

        public CustomDriverParameter(
            string _name,
            string _value
            )
        {
            this.name = _name;
            this.value = _value;
        }
    }


    public static class CustomDriverParameters
    {
        #region // поля

        /// <summary>
        /// Shared by the whole process. It is filled once from config and changed afterwards only
        /// through Add and Remove.
        /// </summary>
        static readonly List<CustomDriverParameter> _customDriverParameterList;

        #endregion

        #region // методы

        /// <summary>
        /// Статический конструктор, формирующий список параметров, загружая их из App.config.
        /// </summary>
        static CustomDriverParameters()
        {
            _customDriverParameterList = new List<CustomDriverParameter>();
            var section =
                ConfigurationManager.GetSection(CashRegisterConfigurationSection.SectionName)
                    as CashRegisterConfigurationSection;
            // A missing section, or one of a different type, fails the cast and leaves the list
            // empty rather than throwing.
            if (section != null)
            {
                foreach (CustomDriverParameterElement element in section.CustomDriverParameters)
                {
                    AddCustomDriverParameter(new CustomDriverParameter(
                        element.Name,
                        element.Value)
                    );
                }
            }
        }
        /// <summary>
        /// Добавить параметры устройства
        /// </summary>
        /// <param name="_customDriverParameter"> Значения параметра </param>
        public static void AddCustomDriverParameter(CustomDriverParameter _customDriverParameter)
        {
            if (_customDriverParameterList == null) return;
            // CustomDriverParameter does not override Equals, so Contains compares references. Two
            // separate objects with the same name and value are both added.
            if (!_customDriverParameterList.Contains(_customDriverParameter))
                _customDriverParameterList.Add(_customDriverParameter);
        }
        /// <summary>
        /// Удалить добавленые параметры устройства
        /// </summary>
        /// <param name="_customDriverParameter"> Значения параметра </param>
        public static void RemoveCustomDriverParameter(CustomDriverParameter _customDriverParameter)
        {
            // Removal also matches by reference, so only the exact instance that was added can be
            // removed.
            if (_customDriverParameterList == null) return;
            if (_customDriverParameterList.Contains(_customDriverParameter))
                _customDriverParameterList.Remove(_customDriverParameter);
        }

        /// <summary>
        /// A lazy iterator over the live list. Calling Add or Remove while a caller is still
        /// enumerating makes the enumeration throw InvalidOperationException.
        /// </summary>
        public static IEnumerable<CustomDriverParameter> CustomDriverParameterList
        {
            get
            {
                foreach (var item in _customDriverParameterList)
                {
                    yield return item;
                }
            }
        }

        #endregion

    }
}
