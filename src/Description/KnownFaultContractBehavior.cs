/*
 * Registers a fixed list of detail types as declared faults on every operation of an endpoint's
 * contract, for service and client alike. For each operation and each type it builds a
 * FaultDescription whose name is the flattened type name plus Fault. The fault's action comes from
 * the contract namespace, the contract name and the operation name. TypeName flattens generic and
 * array types into a plain name, GetMessageAction builds the action prefix, and CombineUriStrings
 * joins that prefix with the path.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;

namespace Torritix.Asimov.ServiceModel.Description
{
    public sealed class KnownFaultContractBehavior : IEndpointBehavior
    {
        /// <summary>
        /// The types are used in the given order, and each one becomes one fault on every
        /// operation.
        /// </summary>
        private readonly Type[] _TypeArray;

        public KnownFaultContractBehavior(params Type[] typeArray)
        {
            _TypeArray = typeArray;
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            AddFaults(endpoint.Contract);
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            AddFaults(endpoint.Contract);
        }

        private int AddFaults(ContractDescription contractDescription)
        {
            return contractDescription.Operations.Count(TryAddFaults);
        }

        private bool TryAddFaults(OperationDescription operationDescription)
        {
            if (operationDescription != null)
            {
                ContractDescription contractDescription = operationDescription.DeclaringContract;
                XmlQualifiedName contractName = new XmlQualifiedName(contractDescription.Name, contractDescription.Namespace);

                foreach (var type in _TypeArray)
                {
                    // Example: for operation Save and detail type List<Int32>, the fault name is
                    // ListOf_Int32Fault and the action path is SaveListOf_Int32Fault.
                    string faultName = TypeName(type) + "Fault";
                    FaultDescription faultDescription = new FaultDescription(GetMessageAction(contractName, operationDescription.Name + faultName, false))
                    {
                        Name = faultName,
                        Namespace = contractDescription.Namespace,
                        DetailType = type
                    };
                    operationDescription.Faults.Add(faultDescription);
                }
                return true;
            }
            return false;
        }

        private static string TypeName(Type type)
        {
            // Generic types drop the backtick arity suffix and append each argument after an
            // underscore, recursively. For example, Dictionary<String,Int32[]> becomes
            // DictionaryOf_String_ArrayOfInt32.
            if (type.IsGenericType || type.ContainsGenericParameters)
            {
                Type[] arguments = type.GetGenericArguments();
                int index = type.Name.IndexOf('`');
                string name = ((index > 0) ? type.Name.Substring(0, index) : type.Name) + "Of";
                foreach (Type argument in arguments)
                {
                    name = name + "_" + TypeName(argument);
                }
                return name;
            }
            if (type.IsArray)
            {
                return "ArrayOf" + TypeName(type.GetElementType());
            }
            return type.Name;
        }

        private static string GetMessageAction(XmlQualifiedName contractName, string opName, bool isResponse)
        {
            var builder = new StringBuilder(0x40);
            // Example: namespace urn:shop with contract IOrders gives urn:shop/IOrders/, and an
            // empty namespace gives urn:IOrders/.
            if (string.IsNullOrEmpty(contractName.Namespace))
            {
                builder.Append("urn:");
            }
            else
            {
                builder.Append(contractName.Namespace);
                if (!contractName.Namespace.EndsWith("/", StringComparison.Ordinal))
                {
                    builder.Append('/');
                }
            }
            builder.Append(contractName.Name);
            builder.Append('/');
            // The only caller passes false, so the Response suffix is not added here.
            string path = isResponse ? (opName + "Response") : opName;
            return CombineUriStrings(builder.ToString(), path);
        }

        private static string CombineUriStrings(string baseUri, string path)
        {
            // A path that is itself an absolute URI, or that is empty, is returned as it is.
            // Otherwise exactly one slash is kept between base and path, so urn:shop/IOrders/
            // joined with SaveFault gives urn:shop/IOrders/SaveFault.
            if (!Uri.IsWellFormedUriString(path, UriKind.Absolute) && !(path == string.Empty))
            {
                if (!baseUri.EndsWith("/", StringComparison.Ordinal))
                {
                    return baseUri + (path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path);
                }
                return baseUri + (path.StartsWith("/", StringComparison.Ordinal) ? path.Substring(1) : path);
            }
            return path;
        }
    }
}
