// Stand-in for the product's CATJSystem library: SharePoint web part descriptions (.dwp) of the servlets.
using System.Collections;
using System.IO;
using System.Xml;

namespace com.quavanex.catjsystem.catjsyadmin
{
    public static class CATWPDeployment
    {
        private const string WebPartNamespace = "http://schemas.microsoft.com/WebPart/v2";

        // One NAME.dwp per NAME.XMLServlet under resources/servlet of each path of iWorkPath, the first found winning
        public static void generateDWPFiles(string iCatalogDir, string iWorkPath, string iAssemblyFullName)
        {
            Hashtable done = new Hashtable();
            foreach (string path in iWorkPath.Split(';'))
            {
                string servletDir = Path.Combine(Path.Combine(path, "resources"), "servlet");
                if (!Directory.Exists(servletDir))
                    continue;
                foreach (string file in Directory.GetFiles(servletDir, "*.XMLServlet"))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (done.Contains(name))
                        continue;
                    done[name] = name;
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    using (XmlWriter writer = XmlWriter.Create(Path.Combine(iCatalogDir, name + ".dwp"), settings))
                    {
                        writer.WriteStartElement("WebPart", WebPartNamespace);
                        writer.WriteElementString("Title", WebPartNamespace, name);
                        writer.WriteElementString("Assembly", WebPartNamespace, iAssemblyFullName);
                        writer.WriteElementString("TypeName", WebPartNamespace, "SPSBootstrap.SPSWebPart");
                        writer.WriteElementString("Servlet", "SPSBootstrap", name + ".catservlet");
                        writer.WriteEndElement();
                    }
                }
            }
        }
    }
}
