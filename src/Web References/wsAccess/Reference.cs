/*
 * Client proxy that sends each call as a SOAP 1.1 document/literal request to its Url and returns
 * the first element of the reply as the typed result. Each call blocks until the reply comes, and
 * a SOAP fault from the service comes back as an exception from Invoke. The method names,
 * UpateQuery included, make up the SOAPAction and the wrapper elements, so they must match the
 * operations the service answers.
 */
using System.Data;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace DataLayer.wsAccess
{
    /// <summary>
    /// Proxy of the AccessDataWS web service (SOAP 1.1, document/literal).
    /// </summary>
    [WebServiceBinding(Name = "AccessDataServiceSoap", Namespace = "http://tempuri.org/")]
    public class AccessDataService : SoapHttpClientProtocol
    {
        private const string Ns = "http://tempuri.org/";

        public AccessDataService()
        {
            // The default URL comes from the application settings; callers may set Url to another
            // service before calling.
            this.Url = global::DataLayer.Properties.Settings.Default.DataLayer_wsAccess_AccessDataService;
        }

        [SoapDocumentMethod(Ns + "SelectQuery", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DataSet SelectQuery(string query)
        {
            // Invoke returns the return value first, then any out values, so [0] is the result.
            return (DataSet)this.Invoke("SelectQuery", new object[] { query })[0];
        }

        [SoapDocumentMethod(Ns + "InsertQuery", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int InsertQuery(string query)
        {
            return (int)this.Invoke("InsertQuery", new object[] { query })[0];
        }

        [SoapDocumentMethod(Ns + "InsertCommandQuery", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int InsertCommandQuery(object sqlCommand)
        {
            // XmlSerializer writes the object with its runtime type marked, so it must be a type
            // the serializer for this method knows, or the call throws before sending.
            return (int)this.Invoke("InsertCommandQuery", new object[] { sqlCommand })[0];
        }

        [SoapDocumentMethod(Ns + "InsertQueryPK", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string InsertQueryPK(string query, string primaryKey)
        {
            return (string)this.Invoke("InsertQueryPK", new object[] { query, primaryKey })[0];
        }

        [SoapDocumentMethod(Ns + "DeleteQuery", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int DeleteQuery(string query)
        {
            return (int)this.Invoke("DeleteQuery", new object[] { query })[0];
        }

        [SoapDocumentMethod(Ns + "UpateQuery", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int UpateQuery(string query)
        {
            return (int)this.Invoke("UpateQuery", new object[] { query })[0];
        }

        [SoapDocumentMethod(Ns + "SaveEmployeePicture", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int SaveEmployeePicture(byte[] picture, string strFileName, string picturesLocation)
        {
            // The picture travels as base64 text.
            return (int)this.Invoke("SaveEmployeePicture", new object[] { picture, strFileName, picturesLocation })[0];
        }
    }
}
