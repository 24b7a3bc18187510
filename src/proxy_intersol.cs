using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

// Proxy do web service Nfes da prefeitura (SOAP 1.1 document/literal wrapped)
namespace proxy_intersol
{
    [WebServiceBinding(Name = "NfesBinding", Namespace = "http://ws.speedgov.com.br/")]
    public class Nfes : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("", RequestNamespace = "http://ws.speedgov.com.br/", ResponseNamespace = "http://ws.speedgov.com.br/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string RecepcionarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string header, [XmlElement(Form = XmlSchemaForm.Unqualified)] string parameters)
        {
            // Invoke returns the response values as an object array, where index 0 is the return
            // element's text. A SOAP fault surfaces as a SoapException instead.
            return (string)Invoke("RecepcionarLoteRps", new object[] { header, parameters })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = "http://ws.speedgov.com.br/", ResponseNamespace = "http://ws.speedgov.com.br/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string header, [XmlElement(Form = XmlSchemaForm.Unqualified)] string parameters)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { header, parameters })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = "http://ws.speedgov.com.br/", ResponseNamespace = "http://ws.speedgov.com.br/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string header, [XmlElement(Form = XmlSchemaForm.Unqualified)] string parameters)
        {
            return (string)Invoke("ConsultarNfsePorRps", new object[] { header, parameters })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = "http://ws.speedgov.com.br/", ResponseNamespace = "http://ws.speedgov.com.br/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string header, [XmlElement(Form = XmlSchemaForm.Unqualified)] string parameters)
        {
            return (string)Invoke("ConsultarNfse", new object[] { header, parameters })[0];
        }
    }
}
