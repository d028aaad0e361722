/*
 * Extends SignedXml so that reference ids also resolve through attributes named id, _Id or _ID
 * when the standard lookup finds nothing. It is used both for checking existing signatures and for
 * creating new ones.
 */
using System.Xml;
using System.Security.Cryptography.Xml;

namespace FirmaElectronicaV2
{
    public class CustomIdSignedXml : SignedXml
    {
        static readonly string[] idAttrs = new[] { "id", "_Id", "_ID" };

        public CustomIdSignedXml(XmlDocument doc) : base(doc)
        {
        }

        /// <summary>
        /// Names are tried in array order. The first element in document order whose attribute
        /// exactly equals id is returned, or null if none matches.
        /// </summary>
        public override XmlElement GetIdElement(XmlDocument doc, string id)
        {
            var el = base.GetIdElement(doc, id);
            if (el != null)
                return el;

            foreach (var attr in idAttrs)
            {
                foreach (XmlNode node in doc.SelectNodes("//*[@" + attr + "]"))
                {
                    var candidate = node as XmlElement;
                    if (candidate != null && candidate.GetAttribute(attr) == id)
                    {
                        el = candidate;
                        break;
                    }
                }
                if (el != null)
                    break;
            }
            return el;
        }
    }
}
