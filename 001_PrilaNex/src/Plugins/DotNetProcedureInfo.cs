/*
 * Describes one procedure of a .NET module, built by reflection from a method and its procedure
 * attribute. The constructor copies the attribute metadata and checks the method's shape: three
 * parameters with the context second, returning void or Task. It then scans the input and output
 * types for properties, wrapping each in an input or output info object. Problems are logged and
 * set the invalid flag instead of throwing. At run time, CreateInputs and CreateOutputs
 * instantiate those types, and RunAsync invokes the method on a module instance, turning a
 * synchronous call into a completed task.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.Integration;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace PrilaNex.Plugins
{
    public class DotNetProcedureInfo
    {
        [JsonIgnore]
        internal ProcedureInfo _info;
        /// <summary>
        /// The reflected procedure method that RunAsync invokes on the module instance.
        /// </summary>
        MethodInfo method;
        /// <summary>
        /// Taken from the first method parameter; CreateInputs instantiates it.
        /// </summary>
        Type inputsType;
        /// <summary>
        /// Taken from the third method parameter; CreateOutputs instantiates it.
        /// </summary>
        Type outputsType;


        /// <summary>
        /// Module is assigned before any logging because the logger property reads Module.logger.
        /// Each check records failure in _info.invalid so the module can still load and report all
        /// its faulty procedures.
        /// </summary>
        public DotNetProcedureInfo(DotNetModuleInfo module, MethodInfo method, ProcedureAttribute attribute)
        {
            _info = new ProcedureInfo();
            Module = module;
            this.method = method;
            _info.name = attribute.Name;
            _info.group = attribute.Group;
            // An unparseable UniqueId leaves unique_id at its default, but the remaining checks
            // still run.
            if (Guid.TryParse(attribute.UniqueId, out var guid))
                _info.unique_id = guid;
            else
            {
                logger.LogMessage(LogSeverity.Error, "The UniqueId on Procedure attribute on " + method.DeclaringType.Name + "." + method.Name
                        + " is not a valid GUID");
                _info.invalid = true;
            }
            _info.version = attribute.Version;
            _info.immediate = attribute.Api;
            var parameters = method.GetParameters();
            // Only the parameter count and the context position are checked here; the inputs and
            // outputs types are checked further down. On this early return Inputs and Outputs
            // remain null.
            if (parameters.Length != 3 || parameters[1].ParameterType != typeof(IProcContext))
            {
                logger.LogMessage(LogSeverity.Error, method.DeclaringType.Name + "." + method.Name
                    + " should take exactly 3 parameters: inputs, context, outputs and the type of context must be IProcContext");
                _info.invalid = true;
                return;
            }
            // A method returning Task<T> fails this check, since its return type is not exactly
            // Task.
            if (method.ReturnType != typeof(Task) && method.ReturnType != typeof(void))
            {
                logger.LogMessage(LogSeverity.Error, method.DeclaringType.Name + "." + method.Name
                    + " should be a sync method that returns void or an async method that returns a Task.");
                _info.invalid = true;
                return;
            }
            inputsType = parameters[0].ParameterType;
            Inputs = new List<DotNetProcInputInfo>();
            // the input type should be a concrete class with a public parameterless constructor
            if (inputsType.IsClass && !inputsType.IsAbstract)
            {
                if (inputsType.GetConstructor(Type.EmptyTypes) == null)
                {
                    logger.LogMessage(LogSeverity.Error, inputsType.Name + " should have a public parameterless constructor.");
                    _info.invalid = true;
                }
                // Records whether the inputs type carries RequiresInitializationAttribute.
                _info.inputs_require_initialization = inputsType.Attribute<RequiresInitializationAttribute>(true) != null;
                // scan all properties in inputs type as candidates
                // only consider properties that have getter and setter
                var inpProps = inputsType.GetProperties();
                // a property may have dynamic options for another property
                var dynOptPropToInputProp = inpProps.Select(x => (x, x.Attribute<DynamicOptionsForAttribute>(true)))
                    .Where(p => p.Item2 != null).ToDictionary(p => p.Item1, p => p.Item2.PropertyName);
                // Groups providers by the property they supply options for; for example, if
                // CityOptions and RegionOptions both name City, inverseMap["City"] holds both and
                // City is flagged below.
                var inverseMap = dynOptPropToInputProp.ToLookup(x => x.Value, x => x.Key);
                // Properties that supply dynamic options are not themselves treated as inputs.
                foreach (var prop in inpProps.Where(p => !dynOptPropToInputProp.ContainsKey(p)))
                {
                    if (prop.CanRead && prop.CanWrite)
                    {
                        // see other properties if some may require this input type for options
                        var dynOptProps = inverseMap[prop.Name];
                        if (dynOptProps.Count() > 1)
                        {
                            logger.LogMessage(LogSeverity.Error, "Multiple properties (" + string.Join(", ", dynOptProps)
                                + ") have a DynamicOptionsAttribute with the same PropertyName " + prop.Name + ".");
                            _info.invalid = true;
                        }
                        // At most one options provider is attached; FirstOrDefault yields null
                        // when the property has none.
                        Inputs.Add(new DotNetProcInputInfo(this, prop, dynOptProps.FirstOrDefault()));
                    }
                }
                // Each input wrapper validates its own property, and any invalid one invalidates
                // the procedure.
                if (Inputs.Any(inp => inp.Invalid))
                    _info.invalid = true;
            }
            else
            {
                logger.LogMessage(LogSeverity.Error, inputsType.Name + " should be a concrete class (reference type).");
                _info.invalid = true;
            }
            // convert to ProcInputInfo[]
            _info.inputs = Inputs.Select(inp => inp._info).ToArray();

            // Outputs are scanned like inputs, except that a readable property is enough and there
            // is no dynamic-options handling.
            outputsType = parameters[2].ParameterType;
            Outputs = new List<DotNetProcOutputInfo>();
            // the output type should be a concrete class with a public parameterless constructor
            if (outputsType.IsClass && !outputsType.IsAbstract)
            {
                if (outputsType.GetConstructor(Type.EmptyTypes) == null)
                {
                    logger.LogMessage(LogSeverity.Error, outputsType.Name + " should have a public parameterless constructor.");
                    _info.invalid = true;
                }
                // scan all properties in outputs type as candidates
                // a property is an output if getter exists (no setter required)
                var outProps = outputsType.GetProperties();
                foreach (var prop in outProps)
                {
                    if (prop.CanRead)
                    {
                        Outputs.Add(new DotNetProcOutputInfo(this, prop));
                    }
                }
                // As with inputs, one invalid output wrapper invalidates the procedure.
                if (Outputs.Any(outp => outp.Invalid))
                    _info.invalid = true;
            }
            else
            {
                logger.LogMessage(LogSeverity.Error, outputsType.Name + " should be a concrete class (reference type).");
                _info.invalid = true;
            }
            // convert to ProcOutputInfo[]
            _info.outputs = Outputs.Select(outp => outp._info).ToArray();
        }

        [JsonIgnore]
        public DotNetModuleInfo Module { get; }
        /// <summary>
        /// Every procedure logs through its module's logger.
        /// </summary>
        ILogger logger => Module.logger;

        public Task RunAsync(IDotNetModule module, object inputs, IProcContext context, object outputs)
        {
            // The constructor accepted only Task or void, so any other case is a void method. The
            // async task is returned without awaiting, and exceptions thrown inside Invoke arrive
            // wrapped in TargetInvocationException.
            if (method.ReturnType == typeof(Task))
                return (Task)method.Invoke(module, new object[] { inputs, context, outputs });
            else
            {
                method.Invoke(module, new object[] { inputs, context, outputs });
                return Task.CompletedTask;
            }
        }

        public string Name => _info.name;
        public string Group => _info.group;
        public Guid UniqueId => _info.unique_id;
        public long Version => _info.version;
        /// <summary>
        /// Exposes the attribute's Api flag, stored in the metadata as immediate.
        /// </summary>
        public bool IsApi => _info.immediate;

        public object CreateInputs()
        {
            // Relies on a public parameterless constructor; Activator throws if the type has none.
            return Activator.CreateInstance(inputsType);
        }
        public bool InputsRequireInitialization => _info.inputs_require_initialization;
        public List<DotNetProcInputInfo> Inputs { get; }

        public object CreateOutputs()
        {
            return Activator.CreateInstance(outputsType);
        }
        public List<DotNetProcOutputInfo> Outputs { get; }

        [JsonIgnore]
        public bool Invalid => _info.invalid;
    }
}
