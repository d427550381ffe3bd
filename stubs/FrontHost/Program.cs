/*
 * Stand-in for the front: the start program. It loads SparkPlugin as the front does (the store is
 * created in the data folder, then the front's licence check refuses the module and the plugin
 * shuts down), and behind that check does what a licensed front would: creates the register
 * through Spark130CashRegisterFactory with the default settings and the input's overrides, and
 * runs the input's steps in order, each a call the front makes on the register, printing each
 * result or error as JSON.
 *
 *   mono FrontHost.exe [input.json] [data folder]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Spark130.FFD12.Plugin;
using Resto.Front.Api.UI;

namespace FrontHost
{
    /// <summary>
    /// One call on the register: the member's name, its task, the cashier (a user's id or name),
    /// the answers to its popups, and for Setup the changed settings.
    /// </summary>
    public class Step
    {
        public string Call { get; set; }
        public JToken Task { get; set; }
        public string Cashier { get; set; }
        public List<bool> Answers { get; set; }
        public Dictionary<string, JToken> Settings { get; set; }
    }

    public class Input : FrontData
    {
        public Dictionary<string, JToken> Settings { get; set; } = new Dictionary<string, JToken>();
        public List<Step> Steps { get; set; } = new List<Step>();
    }

    /// <summary>
    /// Markup travels in the input as a string of XML.
    /// </summary>
    public class XElementConverter : JsonConverter<XElement>
    {
        public override XElement ReadJson(JsonReader reader, Type objectType, XElement existingValue, bool hasExistingValue, JsonSerializer serializer)
            => reader.Value == null ? null : XElement.Parse((string)reader.Value);

        public override void WriteJson(JsonWriter writer, XElement value, JsonSerializer serializer)
            => writer.WriteValue(value.ToString(SaveOptions.DisableFormatting));
    }

    public class Front
    {
        public static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Converters = { new XElementConverter() }
        };

        private readonly Input input;
        private CashRegisterSettings settings;

        public Front(Input input, string dataFolder)
        {
            this.input = input;
            Operations = new OperationService(input);
            PluginContext.Log = Log = new ConsoleLog();
            PluginContext.Operations = Operations;
            PluginContext.Integration = new Integration(dataFolder);
            PluginContext.ShutdownHandler = () =>
            {
                ShutdownRequested = true;
                Console.WriteLine("[FRONT] the plugin asked to be shut down");
            };
        }

        public OperationService Operations { get; }
        public ConsoleLog Log { get; }
        public bool ShutdownRequested { get; private set; }
        public ICashRegister Register { get; private set; }

        /// <summary>
        /// Loads the plugin as the front does.
        /// </summary>
        public SparkPlugin LoadPlugin() => new SparkPlugin();

        /// <summary>
        /// What a licensed front does after registration: creates the register on the default
        /// settings with the input's overrides.
        /// </summary>
        public ICashRegister CreateRegister()
        {
            var factory = new Spark130CashRegisterFactory();
            settings = WithChanges((CashRegisterSettings)factory.DefaultDeviceSettings, input.Settings);
            Register = factory.Create(Guid.NewGuid(), settings);
            return Register;
        }

        /// <summary>
        /// A copy of the settings with the named ones changed: a number, a flag, a text, or the
        /// name of the chosen value of a list.
        /// </summary>
        public static CashRegisterSettings WithChanges(CashRegisterSettings source, IDictionary<string, JToken> changes)
        {
            var typed = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            var copy = JsonConvert.DeserializeObject<CashRegisterSettings>(JsonConvert.SerializeObject(source, typed), typed);
            foreach (var change in changes ?? new Dictionary<string, JToken>())
            {
                switch (copy.Settings.Single(s => s.Name == change.Key))
                {
                    case DeviceBooleanSetting flag: flag.Value = change.Value.Value<bool>(); break;
                    case DeviceStringSetting text: text.Value = change.Value.Value<string>(); break;
                    case DeviceNumberSetting number: number.Value = change.Value.Value<decimal>(); break;
                    case DeviceCustomEnumSetting list:
                        list.Values.ForEach(v => v.IsDefault = v.Name == change.Value.Value<string>());
                        break;
                }
            }

            return copy;
        }

        /// <summary>
        /// Makes the step's call on the register as the front does, through the front's register
        /// interfaces, and returns its result.
        /// </summary>
        public object Run(Step step)
        {
            var method = typeof(IFfdCashRegister).GetMethods().Concat(typeof(ICashRegister).GetMethods())
                .FirstOrDefault(m => m.Name == step.Call) ?? throw new ArgumentException("Нет такого вызова: " + step.Call);
            var viewManager = new ViewManager(step.Answers);
            var arguments = method.GetParameters().Select(p => Argument(p.ParameterType, step, viewManager)).ToArray();
            try
            {
                return method.Invoke(Register, arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private object Argument(Type type, Step step, IViewManager viewManager)
        {
            if (type == typeof(IViewManager)) return viewManager;
            if (type == typeof(IOperationService)) return Operations;
            if (type == typeof(IUser)) return input.Users.FirstOrDefault(u => u.Id.ToString() == step.Cashier || u.Name == step.Cashier);
            if (type == typeof(DeviceSettings)) return settings = WithChanges(settings, step.Settings);
            if (type == typeof(TimeSpan)) return TimeSpan.Zero;
            if (type.IsInterface) return null;
            return (step.Task ?? new JObject()).ToObject(type, JsonSerializer.Create(Json));
        }

        public static int Main(string[] args)
        {
            var baseFolder = Path.GetDirectoryName(typeof(Front).Assembly.Location);
            var inputPath = args.Length > 0 ? args[0] : Path.Combine(baseFolder, "example.json");
            var dataFolder = args.Length > 1 ? args[1] : Path.Combine(baseFolder, "data");
            var input = JsonConvert.DeserializeObject<Input>(File.ReadAllText(inputPath), Json);

            var front = new Front(input, dataFolder);
            var plugin = front.LoadPlugin();
            front.CreateRegister();
            foreach (var step in input.Steps)
            {
                Console.WriteLine($"[FRONT] >>> {step.Call}");
                string output;
                try
                {
                    output = JsonConvert.SerializeObject(front.Run(step), Formatting.Indented, Json);
                }
                catch (Exception e)
                {
                    output = JsonConvert.SerializeObject(new { error = e.GetType().Name, message = e.Message }, Formatting.Indented);
                }

                Console.WriteLine($"[FRONT] <<< {step.Call}: {output}");
            }

            plugin.Dispose();
            return 0;
        }
    }
}
