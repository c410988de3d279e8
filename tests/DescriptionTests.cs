/*
 * Tests the description-level behaviors on a client endpoint built from the IShapes contract. The
 * behaviors covered are known fault contracts, the global data contract resolver, transfer-mode
 * limits on three binding types, and development settings on the validated pipe transport. Each
 * test calls ApplyClientBehavior directly with a null client runtime, so no channel is opened. It
 * then reads the result back from the contract description or the binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;
using Torritix.Asimov.FrameworkCore.Serialization;
using Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe;
using Torritix.Asimov.ServiceModel.Description;
using Xunit;

namespace Torritix.Asimov.ServiceModel.Tests
{
    [ServiceContract(Namespace = "http://example.org/calc")]
    public interface IShapes
    {
        [OperationContract]
        Shape Largest(Shape[] shapes);

        [OperationContract]
        int Count(Shape[] shapes);
    }

    [DataContract]
    public class Shape
    {
        [DataMember]
        public string Name { get; set; }
    }

    [DataContract]
    public class Circle : Shape
    {
        [DataMember]
        public double Radius { get; set; }
    }

    public class DescriptionTests
    {
        /// <summary>
        /// Every test gets a fresh endpoint, so a behavior applied in one test never reaches
        /// another.
        /// </summary>
        private static ServiceEndpoint CreateEndpoint(Binding binding)
        {
            return new ServiceEndpoint(ContractDescription.GetContract(typeof(IShapes)), binding, new EndpointAddress("net.tcp://localhost/shapes"));
        }

        [Fact]
        public void KnownFaultContractsAreAddedToEachOperationWithTheirNamesAndActions()
        {
            ServiceEndpoint endpoint = CreateEndpoint(new NetTcpBinding());
            new KnownFaultContractBehavior(typeof(CalculationFault), typeof(List<int>), typeof(Shape[]))
                .ApplyClientBehavior(endpoint, null);

            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                // Fault names keep the order in which the types were given, and each name ends in
                // Fault; the generic list and the array get the names shown.
                Assert.Equal(new[] { "CalculationFaultFault", "ListOf_Int32Fault", "ArrayOfShapeFault" }, operation.Faults.Select(item => item.Name));
                Assert.Equal(new[] { typeof(CalculationFault), typeof(List<int>), typeof(Shape[]) }, operation.Faults.Select(item => item.DetailType));
                Assert.All(operation.Faults, item => Assert.Equal("http://example.org/calc", item.Namespace));
                // The action joins the contract namespace, contract name, operation name and fault
                // name; for Largest it ends in IShapes/LargestCalculationFaultFault.
                Assert.Equal("http://example.org/calc/IShapes/" + operation.Name + "CalculationFaultFault", operation.Faults[0].Action);
            }
        }

        [Fact]
        public void ResolverIsSetOnEveryOperation()
        {
            ServiceEndpoint endpoint = CreateEndpoint(new NetTcpBinding());
            // Count loses its serializer behavior first, so the assert also proves the resolver
            // behavior adds one where none exists instead of skipping the operation.
            OperationDescription withoutBehavior = endpoint.Contract.Operations[1];
            withoutBehavior.Behaviors.Remove<DataContractSerializerOperationBehavior>();

            new GlobalDataContractResolverBehavior().ApplyClientBehavior(endpoint, null);

            Assert.All(endpoint.Contract.Operations, operation =>
                Assert.IsType<GlobalDataContractResolver>(operation.Behaviors.Find<DataContractSerializerOperationBehavior>().DataContractResolver));
        }

        [Fact]
        public void ResolverCarriesASubtypeThatNoKnownTypeLists()
        {
            // The root type is Shape and the known-type list is null, so only the resolver can
            // name Circle on write and map it back on read.
            var serializer = new DataContractSerializer(typeof(Shape), null, int.MaxValue, false, false, null, new GlobalDataContractResolver());
            var buffer = new System.IO.MemoryStream();
            serializer.WriteObject(buffer, new Circle { Name = "c", Radius = 2.5 });
            buffer.Position = 0;

            var circle = Assert.IsType<Circle>(serializer.ReadObject(buffer));
            Assert.Equal(2.5, circle.Radius);
            Assert.Equal("c", circle.Name);
        }

        public static IEnumerable<object[]> Bindings()
        {
            yield return new object[] { new NetTcpBinding() };
            yield return new object[] { new NetNamedPipeBinding() };
            yield return new object[] { new ValidatedNamedPipeBinding() };
        }

        private static (TransferMode, long, long) Settings(Binding binding)
        {
            // dynamic lets one helper read the same three properties from each binding class,
            // resolved by name at run time.
            dynamic settings = binding;
            return (settings.TransferMode, settings.MaxBufferPoolSize, settings.MaxReceivedMessageSize);
        }

        [Theory]
        [MemberData(nameof(Bindings))]
        public void TransferModeSetsTheLimitsOfEachBinding(Binding binding)
        {
            ServiceEndpoint endpoint = CreateEndpoint(binding);

            new TransferBehaviorAttribute(TransferMode.Streamed).ApplyClientBehavior(endpoint.Contract, endpoint, null);
            // Streamed gives no buffer pool and the largest int as the received size; buffered
            // then gives a 2 MiB pool and a 128 KiB limit (2097152 and 131072 bytes) on the same
            // binding, so the second call overwrites the first.
            Assert.Equal((TransferMode.Streamed, 0L, (long) int.MaxValue), Settings(binding));

            new TransferBehaviorAttribute(TransferMode.Buffered).ApplyClientBehavior(endpoint.Contract, endpoint, null);
            Assert.Equal((TransferMode.Buffered, 2L * 1024 * 1024, 128L * 1024), Settings(binding));
        }

        [Fact]
        public void UnknownTransferModeThrowsAndLeavesTheBinding()
        {
            var binding = new NetTcpBinding();
            ServiceEndpoint endpoint = CreateEndpoint(binding);
            var before = Settings(binding);

            // 42 is not a defined TransferMode; the unchanged settings afterwards show the mode is
            // checked before any property is written.
            Assert.Throws<ArgumentOutOfRangeException>(() => new TransferBehaviorAttribute((TransferMode) 42).ApplyClientBehavior(endpoint.Contract, endpoint, null));
            Assert.Equal(before, Settings(binding));
        }

        [Fact]
        public void DevelopmentBehaviorSetsTheClientTransport()
        {
            var binding = new ValidatedNamedPipeBinding();
            var mode = new DevelopmentMode(shouldCheckSignature: false);

            // Afterwards the trace flag and the very DevelopmentMode instance passed in must be
            // found on the transport element the binding yields.
            new DevelopmentBehavior(true, mode).ApplyClientBehavior(CreateEndpoint(binding), null);

            var transport = binding.CreateBindingElements().Find<ValidatedNamedPipeTransportBindingElement>();
            Assert.True(transport.IsTraceEnabled);
            Assert.Same(mode, transport.DevelopmentMode);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("bm90IGEgc2VjdXJlZCBjb25maWd1cmF0aW9u")]
        public void DevelopmentModeThatNoCertificateDecryptsKeepsCheckingSignatures(string text)
        {
            // Null, empty and a text that no certificate decrypts all give a mode that still
            // checks signatures.
            Assert.True(DevelopmentMode.Create(text).ShouldCheckSignature);
        }
    }
}
