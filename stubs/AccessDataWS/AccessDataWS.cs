// Stand-in for the AccessDataWS web service, which cannot be had here. It answers the SOAP 1.1
// calls of the library's proxy (DataLayer.wsAccess.AccessDataService) on HttpListener at
// http://127.0.0.1:<port>/AccessDataWS/Service.asmx and runs them on a DataLayer of its own,
// on SQL Server or on a SQLite file. An exception comes back as a SOAP fault.
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace AccessDataWS
{
    public class Service
    {
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tns = "http://tempuri.org/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly DataLayer.DataLayer _data;

        public string Url { get; private set; }

        public Service(int port, string connection, bool sqlite)
        {
            _data = new DataLayer.DataLayer(connection, false, null, sqlite);
            Url = "http://127.0.0.1:" + port + "/AccessDataWS/Service.asmx";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/AccessDataWS/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            object result;
            string operation = "";
            try
            {
                XElement call = XDocument.Load(context.Request.InputStream).Root.Element((XNamespace)Soap + "Body").Elements().First();
                operation = call.Name.LocalName;
                Func<string, string> arg = name => (string)call.Element(Tns + name);
                switch (operation)
                {
                    case "SelectQuery":
                        DataTable table = _data.SelectQuery(arg("query"));
                        result = table == null ? null : table.DataSet;
                        break;
                    case "InsertQuery": result = _data.InsertQuery(arg("query")); break;
                    case "InsertQueryPK": result = _data.InsertQuery(arg("query"), arg("primaryKey")); break;
                    case "DeleteQuery": result = _data.DeleteQuery(arg("query")); break;
                    case "UpateQuery": result = _data.UpateQuery(arg("query")); break;
                    case "SaveEmployeePicture":
                        result = _data.SaveEmployeePicture(Convert.FromBase64String(arg("picture")), arg("strFileName"), arg("picturesLocation"));
                        break;
                    default: throw new NotSupportedException("No operation " + operation);
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                result = e;
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            using (XmlWriter w = XmlWriter.Create(context.Response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartElement("soap", "Envelope", Soap);
                w.WriteStartElement("Body", Soap);
                if (result is Exception)
                {
                    w.WriteStartElement("Fault", Soap);
                    w.WriteElementString("faultcode", "", "soap:Server");
                    w.WriteElementString("faultstring", "", ((Exception)result).Message);
                }
                else
                {
                    w.WriteStartElement(operation + "Response", Tns.NamespaceName);
                    if (result != null)
                    {
                        w.WriteStartElement(operation + "Result");
                        if (result is DataSet)
                            ((IXmlSerializable)result).WriteXml(w);
                        else
                            w.WriteString(result.ToString());
                    }
                }
            }
            context.Response.Close();
        }

        public static void Main(string[] args)
        {
            Service service = new Service(int.Parse(args[0]), args[1], args.Length > 2 && args[2] == "sqlite");
            service.Start();
            Console.WriteLine("AccessDataWS stand-in at " + service.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
