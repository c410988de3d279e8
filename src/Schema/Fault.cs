using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.Reflection;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml;
using System.Xml.Serialization;

namespace Torritix.Asimov.ServiceModel.Schema
{
    [GeneratedCode("xsd", "4.8.3928.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://www.w3.org/2003/05/soap-envelope")]
    [Serializable]
    [XmlRoot(Namespace = "http://www.w3.org/2003/05/soap-envelope", IsNullable = false)]
    public class Fault
    {
        public FaultException ToFaultException(string detailTypeFullName)
        {
            Type detailType = TypeEx.GetType(detailTypeFullName, true);
            FaultException objResult;
            using (System.IO.StringReader stringReader = new System.IO.StringReader(Detail.Any.Single().OuterXml))
            using (XmlTextReader readerDetail = new XmlTextReader(stringReader))
            {
                DataContractSerializer serializer = new DataContractSerializer(detailType);

                object objDetail = serializer.ReadObject(readerDetail);

                Type detailedFaultExceptionType = typeof(FaultException<>).MakeGenericType(detailType);
                FaultReason objFaultReason = new FaultReason(Reason.Select(item => new FaultReasonText(item.Value, item.lang)));
                FaultCode objFaultCode = new FaultCode(Code.Value.Name, Code.Value.Namespace, CreateSubCode(Code.Subcode));

                objResult = (FaultException)ActivatorEx.CreateInstance(detailedFaultExceptionType, new object[] { objDetail, objFaultReason, objFaultCode });
            }
            return objResult;
        }

        private FaultCode CreateSubCode(subcode subCode)
        {
            if(subCode == null)
            {
                return null;
            }
            return new FaultCode(subCode.Value.Name, subCode.Value.Namespace, CreateSubCode(subCode.Subcode));
        }

        public faultcode Code { get; set; }

        [XmlArrayItem("Text", IsNullable = false)]
        public reasontext[] Reason { get; set; }

        [XmlElement(DataType = "anyURI")]
        public string Node { get; set; }

        [XmlElement(DataType = "anyURI")]
        public string Role { get; set; }

        public detail Detail { get; set; }
    }
}
