/*
 * Builds Endpoint objects from a BindingMode choice and either a path or a full address. Both
 * Create overloads go through CreateBinding, which picks one of three preconfigured bindings and
 * lets the caller's optional callback adjust it. The binding is then handed to the matching
 * Endpoint constructor.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe;

namespace Torritix.Asimov.ServiceModel
{
    public static class EndpointFactory
    {
        public static Endpoint Create(BindingMode bindingMode, string endpointPath, Action<Binding> fnConfigure = null)
        {
            Binding objBinding = CreateBinding(bindingMode, fnConfigure);
            return new Endpoint(objBinding, endpointPath);
        }

        public static Endpoint Create(BindingMode bindingMode, Uri objEndpointAddress, Action<Binding> fnConfigure = null)
        {
            Binding binding = CreateBinding(bindingMode, fnConfigure);
            return new Endpoint(binding, objEndpointAddress);
        }

        private static Binding CreateBinding(BindingMode bindingMode, Action<Binding> fnConfigure)
        {
            Binding binding;
            // A BindingMode value outside the three handled cases throws
            // ArgumentOutOfRangeException, so each new mode needs a case here.
            switch (bindingMode)
            {
                case BindingMode.NetTcpBinding:
                    binding = CreateNetTcp();
                    break;
                case BindingMode.NetNamedPipeBinding:
                    binding = CreateNetNamedPipe();
                    break;
                case BindingMode.ValidatedNamedPipeBinding:
                    binding = CreateValidatedNamedPipe();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(bindingMode));
            }
            // The callback runs after the defaults are set, so it can override them. In the path
            // overload it also runs before the endpoint derives its address from the binding's
            // scheme.
            fnConfigure?.Invoke(binding);
            return binding;
        }

        private static NetTcpBinding CreateNetTcp()
        {
            // Transport security with port sharing lets several services listen on one TCP port
            // through the Windows port sharing service.
            return new NetTcpBinding(SecurityMode.Transport)
            {
                PortSharingEnabled = true
            };
        }

        private static NetNamedPipeBinding CreateNetNamedPipe()
        {
            // The standard named pipe binding is created here with its security mode set to None.
            return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
        }

        private static Binding CreateValidatedNamedPipe()
        {
            return new ValidatedNamedPipeBinding();
        }

    }
}
