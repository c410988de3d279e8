using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;

namespace Torritix.Asimov.ServiceModel.Schema
{
    [GeneratedCode("xsd", "4.8.3928.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://www.w3.org/2003/05/soap-envelope")]
    [Serializable]
    public class subcode
    {
        public XmlQualifiedName Value { get; set; }

        public subcode Subcode { get; set; }
    }
}
